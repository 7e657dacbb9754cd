/*
 * Holds the configuration in memory and keeps it, the store and the decision engine's policy in
 * step. Load and Update swap the configuration and push its policy under one lock. They publish
 * security events and raise Changed only after the lock is released. ApplyProfile is built on
 * Update.
 */
using PelneDex.Core.Configuration;
using PelneDex.Core.Events;
using PelneDex.Core.Storage;
using PelneDex.Core.Security;
using Microsoft.Extensions.Logging;

namespace PelneDex.App.Services;

/// <summary>
/// In-memory view of the configuration with validated persistence. Invalid
/// updates are rejected without mutating the current configuration.
/// </summary>
public sealed class ConfigurationService
{
    private readonly IConfigurationStore _store;
    private readonly SecurityDecisionEngine _engine;
    private readonly ISecurityEventSink _events;
    private readonly ILogger<ConfigurationService> _logger;
    private readonly Lock _gate = new();
    private AppConfiguration _current = AppConfiguration.Default;

    public ConfigurationService(IConfigurationStore store, SecurityDecisionEngine engine,
                                ISecurityEventSink events, ILogger<ConfigurationService> logger)
    {
        _store = store;
        _engine = engine;
        _events = events;
        _logger = logger;
    }

    public AppConfiguration Current => _current;

    public ConfigurationLoadStatus LoadStatus { get; private set; }

    public event EventHandler<AppConfiguration>? Changed;

    /// <summary>Loads the configuration at startup and publishes security events.</summary>
    public ConfigurationLoadStatus Load()
    {
        // The store read happens outside the lock. Only the assignment of configuration, status
        // and engine policy is done under it, so it cannot interleave with an Update.
        var result = _store.Load();
        using (_gate.EnterScope())
        {
            _current = result.Configuration;
            LoadStatus = result.Status;
            _engine.UpdatePolicy(_current.Policy);
        }

        // Only Repaired and Corrupted produce a log entry and an event; any other status loads
        // quietly.
        switch (result.Status)
        {
            case ConfigurationLoadStatus.Repaired:
                _logger.LogWarning("Configuration contained {IssueCount} invalid values", result.Issues.Count);
                _events.Publish(SecurityEventType.ConfigurationChanged, SecurityEventSeverity.Warning,
                                context: "Repaired");
                break;
            case ConfigurationLoadStatus.Corrupted:
                _logger.LogError("Configuration file was unreadable and safe defaults are in effect");
                _events.Publish(SecurityEventType.StorageFailure, SecurityEventSeverity.Critical,
                                context: "Corrupted");
                break;
        }

        // Raised on every load, including a corrupted one, with whatever configuration the store
        // returned.
        Changed?.Invoke(this, _current);
        return result.Status;
    }

    /// <summary>
    /// Validates and persists a change. Returns the validation issues when the
    /// new configuration is invalid; the current configuration is left intact.
    /// </summary>
    public IReadOnlyList<ValidationIssue> Update(Func<AppConfiguration, AppConfiguration> mutate)
    {
        AppConfiguration candidate;
        using (_gate.EnterScope())
        {
            // The transformation runs under the lock against the latest value, so concurrent
            // updates apply one after another without losing each other's change.
            candidate = mutate(_current);
            var issues = candidate.Validate();
            if (issues.Count > 0)
            {
                return issues;
            }

            // Saving comes before assignment, so a throwing Save leaves _current and the engine
            // policy untouched.
            _store.Save(candidate);
            _current = candidate;
            _engine.UpdatePolicy(candidate.Policy);
        }

        // Reached only for a valid, saved change; the empty list signals success.
        _events.Publish(SecurityEventType.ConfigurationChanged, SecurityEventSeverity.Information);
        Changed?.Invoke(this, candidate);
        return [];
    }

    /// <summary>Switches the security profile, adopting that profile's policy.</summary>
    public IReadOnlyList<ValidationIssue> ApplyProfile(SecurityProfile profile)
    {
        // Custom keeps the existing policy and only relabels the profile. Any other profile also
        // replaces the policy with its preset, and the result is still validated.
        return Update(current => profile == SecurityProfile.Custom
            ? current with { Profile = profile }
            : current with { Profile = profile, Policy = SecurityPolicy.ForProfile(profile) });
    }
}
