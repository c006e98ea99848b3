// The start: does the engine's part for one inbox item.
// Usage: dotnet run --project example -- DATABASE.xml EVENT.xml COMPANYCODE ADDRESS...
using System;
using System.IO;
using System.Linq;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Communications;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exit code 2 means fewer than one recipient address follows the company code.
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: DATABASE.xml EVENT.xml COMPANYCODE ADDRESS...");
                return 2;
            }

            // Without the file, the empty database stays in use, and the save at the end creates
            // the file.
            if (File.Exists(args[0]))
            {
                Database.LoadFile(args[0]);
            }

            var item = new InboxItem { ContentData = File.ReadAllText(args[1]), CompanyCode = args[2] };
            // Each argument after the company code becomes a recipient with one Address field,
            // which the report line prints back.
            var recipients = args.Skip(3).Select(address => new CommunicationAddress
            {
                Fields = { new CommunicationAddressField { Name = AddressFieldNameEnum.Address, Value = address } }
            }).ToList();

            var exitCode = 0;
            try
            {
                var agent = new Fenlalio.Communication.Library.EventConsumerAgent.EventConsumerAgent();
                // Reports are enumerated inside the try, so a failure while the agent works gives
                // exit code 1.
                foreach (var report in agent.ProcessItem(item, recipients))
                {
                    Console.WriteLine(report.Recipient.Fields[0].Value + ": " + (report.Success ? "success" : "failure"));
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("error: " + ex.Message);
                exitCode = 1;
            }

            // The save also runs after a failure and writes whatever was stored before it.
            Database.SaveFile(args[0]);
            return exitCode;
        }
    }
}
