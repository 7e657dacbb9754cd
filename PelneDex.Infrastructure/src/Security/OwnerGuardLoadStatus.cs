using System.Security.Cryptography;
using PelneDex.Core.Security;
using PelneDex.Core.Storage;
using PelneDex.Infrastructure.Storage;

namespace PelneDex.Infrastructure.Security;

/// <summary>Outcome of loading the persisted owner-guard record.</summary>
public enum OwnerGuardLoadStatus
{
    /// <summary>No owner-guard record exists.</summary>
    Missing,

    /// <summary>A structurally valid and uncorrupted record was loaded.</summary>
    Loaded,

    /// <summary>A record exists but failed protected-storage or canonical validation.</summary>
    Tampered
}
