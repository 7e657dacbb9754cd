/*
 * Loads the biometric template of each user who has a template reference and publishes them as one
 * read-only list, with a flag set when any could not be loaded; nothing loads until Refresh is
 * first called, so Templates starts empty and Degraded false.
 */
namespace PelneDex.Infrastructure.Persistence;

using System;
using System.Collections.Generic;
using PelneDex.Core.Biometrics;
using PelneDex.Core.Storage;
using Microsoft.Extensions.Logging;

public sealed class EnrolledTemplateCache
{
    private readonly IAuthorizedUserRepository _users;
    private readonly IBiometricTemplateStore _templates;
    private readonly ILogger<EnrolledTemplateCache> _logger;
    private volatile IReadOnlyList<EnrolledTemplate> _snapshot = Array.Empty<EnrolledTemplate>();
    private volatile bool _degraded;

    public EnrolledTemplateCache(
        IAuthorizedUserRepository users,
        IBiometricTemplateStore templates,
        ILogger<EnrolledTemplateCache> logger)
    {
        _users = users;
        _templates = templates;
        _logger = logger;
    }

    public IReadOnlyList<EnrolledTemplate> Templates => _snapshot;
    public bool Degraded => _degraded;

    public void Refresh()
    {
        var result = new List<EnrolledTemplate>();
        var degraded = false;
        foreach (var user in _users.GetAll())
        {
            // Users without a reference are not enrolled and do not make the cache degraded.
            if (string.IsNullOrWhiteSpace(user.BiometricTemplateReference))
            {
                continue;
            }
            try
            {
                var template = _templates.Load(user.BiometricTemplateReference);
                // A missing template marks the cache degraded but the other users still load.
                if (template is null)
                {
                    degraded = true;
                    _logger.LogError("Biometric template {Reference} is missing", user.BiometricTemplateReference);
                    continue;
                }
                result.Add(new EnrolledTemplate(user.Id, template));
            }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
                or InvalidDataException)
            {
                // Only cryptographic and data-format failures are absorbed; any other exception
                // leaves Refresh early, with the previous list and flag untouched.
                degraded = true;
                _logger.LogError(ex, "Biometric template {Reference} could not be decoded",
                    user.BiometricTemplateReference);
            }
        }
        // The list and the flag are replaced one after the other, only after the whole pass has
        // finished.
        _snapshot = result;
        _degraded = degraded;
    }
}
