using System;
using System.Collections.Generic;
using JALMEFEN.DbServices.Points.FileSystem;
using JALMEFEN.DbServices.Points.MsSql;
using JALMEFEN.DbServices.Points.MySql;
using JALMEFEN.DbServices.Points.PgSql;

namespace JALMEFEN.DbServices.Points;

public static class PointsFactory
{
    /// <summary>
    /// Each PointType that getPointType can return needs an entry here; a missing one makes
    /// buildPoint throw InvalidOperationException.
    /// </summary>
    internal static readonly Dictionary<PointType, Func<PointOptions, Point>> factoryMethods = new()
        {
            { PointType.MsSql, PointMsSqlServer.fromPointOptions },
            { PointType.MySql, PointMySql.fromPointOptions },
            { PointType.File, PointFileSystem.fromPointOptions },
            { PointType.PgSql, PointPgSql.FromPointOptions },
        };

    public static string getProtocol(string connectionUrl, out string urlWithoutProto)
    {
        int pos = connectionUrl.IndexOf("://");
        if (pos < 0)
        {
            urlWithoutProto = connectionUrl;
            return null; //protocol not specified
        }

        else
        {
            urlWithoutProto = connectionUrl[(pos + "://".Length)..];
            return connectionUrl[..pos];
        }
    }
    public static string getParameters(string connectionUrl, out string urlWithoutParams)
    {
        // Splits at the first '?': "h/db?x=1" gives "x=1" as the parameters and "h/db" as the
        // rest.
        int pos = connectionUrl.IndexOf("?");
        if (pos < 0)
        {
            urlWithoutParams = connectionUrl;
            return null; //parameters not specified
        }

        else
        {
            urlWithoutParams = connectionUrl[..pos];
            return connectionUrl[(pos + "?".Length)..];
        }
    }

    public static Point buildPoint(string url)
    {
        // The order matters: the protocol is removed before the '?' search, and url is overwritten
        // each time, so getOptions sees only the credentials, host and catalog.
        string protocol = getProtocol(url, out url);
        string parameters = getParameters(url, out url);

        PointType pt = getPointType(protocol);

        PointOptions options = getOptions(url, pt);

        readExtraParameters(options, parameters);

        return factoryMethods.TryGetValue(pt, out Func<PointOptions, Point> builder) ? builder(options) : throw new InvalidOperationException("There was no builder associated with point type " + pt.ToString());
    }

    public static PointType getPointType(string protocol)
    {
        // Anything after the first ':' in the protocol is dropped before matching, so
        // "mysql:extra" maps like "mysql". Matching ignores case.
        int pos = protocol.IndexOf(':');
        if (pos > 0) protocol = protocol[..pos];
        return protocol.ToLowerInvariant() switch
        {
            "sql" or "mssql" => PointType.MsSql,
            "mysql" => PointType.MySql,
            "file" => PointType.File,
            "pgsql" => PointType.PgSql,
            _ => throw new InvalidOperationException("There is no point type associated with pseudo-protocol: " + protocol),
        };
    }

    private static PointOptions getOptions(string url, PointType pt = PointType.MsSql)
    {
        var result = new PointOptions();

        int nameEndPos = url.IndexOf('@');
        // The first '@' ends the credentials and the first ':' separates user from password. For
        // "user:pw@srv/db", '@' is at 7 and ':' is at 4, giving user "user" and password "pw". In
        // "user@srv:1433" the ':' comes after '@', so the user is "user" and the password is null.
        int passwordEndPos = url.IndexOf(':');
        result.UserName = nameEndPos > 0
            ? url[..(passwordEndPos < 0 || passwordEndPos > nameEndPos ? nameEndPos : passwordEndPos)]
            : null;
        result.Password = passwordEndPos > 0 && nameEndPos > passwordEndPos
            ? url[(passwordEndPos + 1)..nameEndPos]
            : null;
        // Domain authentication is chosen only when neither a user name nor a password was found,
        // as in "srv/db".
        result.UseDomainAuth = result.UserName == null && result.Password == null;

        if (pt == PointType.File)
        { //the host is either a UNC path or a Windows path. For convenience, we replace forward/ with back\ slashes
            url = url.Replace('/', '\\');
        }

        // The host starts after '@' and runs to the next '/'. Everything after that '/' is the
        // catalog: in "user:pw@srv/db" the host is "srv" and the catalog is "db". With no '/',
        // Catalog stays null.
        int hostStartPos = nameEndPos < 0 ? 0 : nameEndPos + 1;
        int catalogStart = url.IndexOf('/', hostStartPos);
        result.Host = catalogStart < 0 ? url[hostStartPos..] : url[hostStartPos..catalogStart];
        if (catalogStart > 0)
        {
            result.Catalog = url[(catalogStart + 1)..];
        }
        return result;
    }

    private static void readExtraParameters(PointOptions options, string parameters)
    {
        //So far we don't have any generic parameter that has to be processed here
    }
}
