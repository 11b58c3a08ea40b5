/*
 * Holds the connection string, company ID, secure-company flag and database provider. Setters are
 * private, so SetParameters assigns all four together.
 */
namespace JALMEFEN.WebConfig
{
  public class WebConfigParameters
  {
    public string ConnectionString { get; private set; }
    public bool SecureCompany { get; private set; }
    public string CompanyID { get; private set; }
    public string DBProvider { get; private set; }

    public void SetParameters(string connectionString, bool secureCompany, string companyID, string dBProvider)
    {
      ConnectionString = connectionString;
      SecureCompany = secureCompany;
      CompanyID = companyID;
      DBProvider = dBProvider;
    }
  }
}
