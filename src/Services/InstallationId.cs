namespace Obbenex.Services;

/// <summary>
/// The anonymous install id, minted in-process on first run. A random GUID that
/// never identifies a person or a machine.
/// </summary>
public static class InstallationId
{
    /// <summary>
    /// The persisted id; minted and stored in the shared settings on first access.
    /// </summary>
    public static string Current
    {
        get
        {
            var id = AppSettings.Shared.InstallationId;
            // An empty stored value counts as absent and gets a new id.
            if (!string.IsNullOrEmpty(id))
                return id;
            id = Guid.NewGuid().ToString("d");
            AppSettings.Shared.InstallationId = id;
            // The new id is saved immediately so later runs reuse it. Concurrent first reads could
            // each generate a different id.
            AppSettings.Shared.Save();
            return id;
        }
    }
}
