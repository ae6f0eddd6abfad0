// Stand-in for the application server that loads the IDO runtime. It does the host's part and no
// more: initializes the runtime for a configuration with the application server's licence and
// security services, then processes request files for a user's new session, printing each result;
// the metadata cache is discarded between requests. With --import it stores an extension-class
// assembly in the configuration's database instead.
//
//   RuntimeHost CONFIG USER REQUEST.xml [REQUEST.xml ...]
//   RuntimeHost CONFIG --import FILE.dll [LOCKEDBY]
using System;
using System.Collections;
using System.IO;
using AppServer;
using Dorsatix.IDO;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: RuntimeHost CONFIG USER REQUEST.xml [REQUEST.xml ...]");
            Console.Error.WriteLine("       RuntimeHost CONFIG --import FILE.dll [LOCKEDBY]");
            return 2;
        }

        RuntimeRequestManager manager = new RuntimeRequestManager();
        IDORuntimeStatus status = manager.Initialize(args[0], false, new LicenseService(), new SecurityService());
        Console.WriteLine("Status: " + status);
        if (status != IDORuntimeStatus.Ready)
            return 1;

        if (args[1] == "--import")
        {
            string pdb = Path.ChangeExtension(args[2], ".pdb");
            IDORuntime.ImportExtensionClassAssembly(args[0], args.Length > 3 ? args[3] : null,
                File.ReadAllBytes(args[2]), File.Exists(pdb) ? File.ReadAllBytes(pdb) : null);
            Console.WriteLine("Imported " + args[2]);
            return 0;
        }

        RuntimeSessionInfo session = new RuntimeSessionInfo();
        session.SessionID = Guid.NewGuid();
        session.UserName = args[1];
        session.BaseUserName = args[1];
        session.UserDesc = args[1];
        session.UserGroups = new string[0];
        session.BaseUserGroups = new string[0];
        session.PropertyMap = new Hashtable();

        for (int i = 2; i < args.Length; i++)
        {
            if (i > 2)
                manager.DiscardMetadataCache();
            IDORequestResult result = manager.ProcessRequest(session, File.ReadAllText(args[i]));
            Console.WriteLine("Payload: " + result.Payload);
            Console.WriteLine("ErrorMessage: " + result.ErrorMessage);
            Console.WriteLine("UpdateErrorItem: " + result.UpdateErrorItem);
        }
        return 0;
    }
}
