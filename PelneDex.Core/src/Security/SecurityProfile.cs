namespace PelneDex.Core.Security;

/// <summary>A named bundle of <see cref="SecurityPolicy"/> values.</summary>
/// <remarks>
/// <para>
/// <see cref="Balanced"/> and <see cref="Strict"/> have fixed values that
/// come from <c>SecurityPolicy.Balanced</c> and <c>Strict</c>. A profile
/// is a named shortcut, not a separate execution path: the engine runs on
/// the expanded policy and never dispatches on this enum.
/// </para>
/// <para>
/// <see cref="Custom"/> is the named carrier for a policy that does not
/// match either preset. The stored policy is then kept as it is, so the
/// two presets stay untouched between uses.
/// </para>
/// </remarks>
public enum SecurityProfile
{
    /// <summary>
    /// Values are explicit so a persisted profile choice keeps its meaning.
    /// </summary>
    Balanced = 0,
    Strict = 1,
    Custom = 2
}
