using System.Collections.Generic; // Dictionary<,>

namespace JALMEFEN.DbServices.Points;

/// <summary>
/// Connection settings parsed from a point URL.
/// </summary>
public class PointOptions
{
    public string Host;

    public string UserName;

    public string Password;

    /// <summary>
    /// True when the URL held neither a user nor a password.
    /// </summary>
    public bool UseDomainAuth;

    public int? PortNumber;

    /// <summary>
    /// set by server name
    /// </summary>
    public string Catalog;

    /// <summary>
    /// extra parameters
    /// </summary>
    public readonly Dictionary<string, string> OtherOptions = [];
}
