// An example host of the Connector: stores the settings it is given, then prints every result.
// Usage: ConnectorExample [email key clientId tenantId clientSecret]
using System;
using Sage.ES.S200c.PowerBI;

// Either no arguments, which only reads, or all five, which stores settings first; any other count
// exits with code 2.
if (args.Length != 0 && args.Length != 5)
{
    Console.Error.WriteLine("Usage: ConnectorExample [email key clientId tenantId clientSecret]");
    return 2;
}

var connector = new Connector();
if (args.Length == 5)
{
    // Settings are stored before the reads below, so the printed admin user and app registration
    // echo the values just given.
    connector.SetAdmUser(new UserAdmin { Name = args[0], Key = args[1] });
    connector.SetClientID(args[2]);
    connector.SetTenantID(args[3]);
    connector.SetClientSecret(args[4]);
}

Console.WriteLine("Connection string: " + connector.ConnectionString());
Console.WriteLine("Installation ID: " + connector.GetInstallationID());
Console.WriteLine("Application: " + connector.GetNameApp());
Console.WriteLine("Customer code: " + connector.GetCustomerCode());
Console.WriteLine("Data version: " + connector.GetVersion());

var licenses = connector.GetLicense();
Console.WriteLine("Licence active: " + licenses.IsActive);
foreach (var license in licenses.Licenses)
{
    Console.WriteLine("  " + license.Type + ": " + license.Users + " users");
}

foreach (var user in connector.GetUsers())
{
    // Areas and companies are joined with ", " inside brackets, e.g. "areas [Sales] companies [1,
    // 2]".
    Console.WriteLine("User " + user.Id + " " + user.Email + " areas [" + string.Join(", ", user.Areas) + "] companies [" + string.Join(", ", user.Companies) + "]");
}

var admin = connector.GetAdmUser();
Console.WriteLine("Admin user: " + admin.Name + " key " + admin.Key);
Console.WriteLine("Client ID: " + connector.GetClientID());
Console.WriteLine("Tenant ID: " + connector.GetTenantID());
Console.WriteLine("Client secret: " + connector.GetClientSecret());
return 0;
