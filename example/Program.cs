using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Intuit.FenriVex.FactsEngine.API;
using Intuit.FenriVex.FactsEngine.Crypto;
using Intuit.FenriVex.FactsEngine.Helpers;

namespace Example
{
    /// <summary>
    /// Does the host's part: delivers the config, creates the engine on the main thread, notifies the
    /// status, runs the engine and prints the facts.
    /// Arguments: the config XML, then Key=Value status parameters and fact keys.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string messagesFolder = Path.Combine(Environment.GetEnvironmentVariable("QB_DATA_FOLDER"), "components", "messages");
            Directory.CreateDirectory(messagesFolder);
            File.WriteAllBytes(Path.Combine(messagesFolder, "FactsEngineConfig.xml"), new CryptUtil().EncryptData(Encoding.ASCII.GetBytes(args[0])));

            Dictionary<string, string> status = new Dictionary<string, string>();
            List<string> factKeys = new List<string>();
            for (int i = 1; i < args.Length; i++)
            {
                int separator = args[i].IndexOf('=');
                if (separator < 0)
                {
                    factKeys.Add(args[i]);
                }
                else
                {
                    status[args[i].Substring(0, separator)] = args[i].Substring(separator + 1);
                }
            }

            IFactEngine engine = QBFactEngineFactory.CreateFactEngine();
            using (EventWaitHandle engineCompleted = new EventWaitHandle(false, EventResetMode.ManualReset, Engine.EngineCompletedEventName))
            {
                engine.NotifyQBStatus(status);
                engine.RunFactEngineNow();

                // The engine reads ACE variables through this thread, so it pumps messages meanwhile.
                DateTime timeLimit = DateTime.Now.AddSeconds(60);
                while (!engineCompleted.WaitOne(10) && DateTime.Now < timeLimit)
                {
                    Application.DoEvents();
                }
            }

            IFactValueProvider factValueProvider = engine.GetFactValueProvider();
            if (factValueProvider == null)
            {
                Console.WriteLine("The facts engine is disabled");
                return 1;
            }
            foreach (string factKey in factKeys)
            {
                Console.WriteLine("{0} = {1}", factKey, factValueProvider.GetFactValue(factKey));
            }
            return 0;
        }
    }
}
