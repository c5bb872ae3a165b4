// Does the Windows Installer's part: builds a Session from NAME=VALUE arguments, calls the custom action named first,
// and prints its result and the session's properties.
// mono CustomActionHost.exe EncodeDbProperties DB_HOST=127.0.0.1 DB_USERNAME=sa
using System;
using Microsoft.Deployment.WindowsInstaller;

namespace tm_ca_api_db
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var session = new Session();
            for (int i = 1; i < args.Length; i++)
            {
                int eq = args[i].IndexOf('=');
                session[args[i].Substring(0, eq)] = args[i].Substring(eq + 1);
            }

            var action = typeof(CustomActions).GetMethod(args[0]);
            var result = (ActionResult)action.Invoke(null, new object[] { session });

            Console.WriteLine("Result: " + result);
            foreach (var property in session.Properties)
                Console.WriteLine(property.Key + "=" + property.Value);
            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
