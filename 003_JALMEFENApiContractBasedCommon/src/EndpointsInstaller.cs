/*
 * Moves endpoint definitions between a folder of XML files and a point's database. Install applies
 * each *.endpoint file in the folder through XmlEndpointSchema.UpdateDatabase, then each
 * *.endpoint.remove file through RemoveFromDatabase, so removals run after all installs.
 * GetEndpoints works the other way, using EndpointDownloader to write one schema file per endpoint
 * row of the company.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;

namespace JALMEFEN.Api.ContractBased.Common
{
    public static class EndpointsInstaller
    {
        public static void Install(PointDbmsBase point, ExecutionContext context, string path, int companyId, List<CompanyHeader> hierarchyToBe = null)
        {
            foreach (string fileName in Directory.GetFiles(path, "*.endpoint"))
            {
                using (FileStream fileStream = System.IO.File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // With XmlResolver null, external resources referenced by the XML are not
                    // resolved while loading.
                    var doc = new XmlDocument() { XmlResolver = null };
                    doc.Load(fileStream);
                    // Load sits outside the try, so malformed XML ends the whole run; errors while
                    // building or applying the schema are reported to the observer and the next
                    // file is processed.
                    try
                    {
                        var endpointSchema = new XmlEndpointSchema(doc.DocumentElement, hierarchyToBe);
                        endpointSchema.UpdateDatabase(point, companyId, context);
                    }
                    catch (Exception e)
                    {
                        context.EventsObserver.Problem(e);
                    }
                }
            }
            foreach (string fileName in Directory.GetFiles(path, "*.endpoint.remove"))
            {
                using (FileStream fileStream = System.IO.File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var doc = new XmlDocument() { XmlResolver = null };
                    doc.Load(fileStream);
                    try
                    {
                        var endpointSchema = new XmlEndpointSchema(doc.DocumentElement, hierarchyToBe);
                        endpointSchema.RemoveFromDatabase(point, companyId, context);
                    }
                    catch (Exception e)
                    {
                        context.EventsObserver.Problem(e);
                    }
                }
            }
        }

        public static void GetEndpoints(Point point, int companyId, string outPath)
        {
            // Only a PointDbmsBase can be read; any other point returns without writing files.
            if (!(point is PointDbmsBase dbmsPoint))
                return;
            ITableAdapter table = dbmsPoint.GetTable("EntityEndpoint", FileMode.Open);
            IEnumerable<IDictionary<string, object>> endpoints = table.ReadRows(Yaql.companyIdEq(companyId, null, false, null, false), null, null).Select(c => c.AsDictionary(table.Header.Columns));
            foreach (IDictionary<string, object> endpoint in endpoints)
            {
                string gateVersion = (string)endpoint["GateVersion"];
                string interfaceName = (string)endpoint["InterfaceName"];
                // For interface "Orders" and version "1.0" the file is "Orders-1.0.endpoint";
                // File.Create overwrites an existing file of that name.
                string fileName = interfaceName + "-" + gateVersion + ".endpoint";
                using (FileStream fileStream = System.IO.File.Create(Path.Combine(outPath, fileName)))
                {
                    // A new downloader per row; GetEndpoint throws unless the row's version and
                    // name match exactly one endpoint under the downloader's company filter.
                    var downloader = new EndpointDownloader(dbmsPoint, companyId);
                    var endpointResult = downloader.GetEndpoint(gateVersion, interfaceName);
                    new XmlEndpointSchema(endpointResult).SaveSchema(fileStream);
                }
            }
        }
    }
}
