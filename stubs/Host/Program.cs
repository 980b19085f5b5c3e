// Stand-in host's start: dotnet run --project stubs/Host -- DIR VERB PATH[?Name=value] [JSON]
//                      or dotnet run --project stubs/Host -- DIR task KEY
using Newtonsoft.Json;
using System;

namespace StandInHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: DIR VERB PATH[?Name=value] [JSON] | DIR task KEY");
                return 2;
            }

            ServerHost host = null;
            try
            {
                host = new ServerHost(args[0]);
                var result = string.Equals(args[1], "task", StringComparison.OrdinalIgnoreCase)
                    ? host.RunTask(args[2])
                    : host.Invoke(args[1], args[2], args.Length > 3 ? args[3] : null);

                if (result != null)
                {
                    Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented));
                }
                return 0;
            }
            catch (Exception ex)
            {
                while (ex is AggregateException && ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            finally
            {
                // Entry points are disposed after this one request or task, unlike the server,
                // which keeps them running until it shuts down.
                host?.Dispose();
            }
        }
    }
}
