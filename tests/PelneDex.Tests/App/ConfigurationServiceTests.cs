using PelneDex.App.Services;
using PelneDex.Core.Security;
using PelneDex.Core.Storage;
using PelneDex.Tests.Support;

namespace PelneDex.Tests.App;

public sealed class ConfigurationServiceTests
{
    [Fact]
    public void AProfileChangeIsSavedAndReachesTheEngine()
    {
        using var host = new AppHost();
        var configuration = host.Get<ConfigurationService>();
        var engine = host.Get<SecurityDecisionEngine>();
        configuration.Load();

        Assert.Empty(configuration.ApplyProfile(SecurityProfile.Strict));

        Assert.Equal(SecurityPolicy.Strict, engine.Policy);
        var saved = host.Get<IConfigurationStore>().Load().Configuration;
        Assert.Equal((SecurityProfile.Strict, SecurityPolicy.Strict), (saved.Profile, saved.Policy));

        // A change that fails validation is refused and changes nothing.
        var issues = configuration.Update(current => current with { Policy = current.Policy with { AbsenceGracePeriod = TimeSpan.Zero } });
        Assert.Equal(nameof(SecurityPolicy.AbsenceGracePeriod), Assert.Single(issues).Field);
        Assert.Equal(SecurityPolicy.Strict, configuration.Current.Policy);
        Assert.Equal(SecurityPolicy.Strict, engine.Policy);
        Assert.Equal(SecurityPolicy.Strict, host.Get<IConfigurationStore>().Load().Configuration.Policy);
    }
}
