/*
 * Reads ACE variables through QBAceAccess on the thread that constructed the wrapper and reports
 * how long each read took. GetAceVariable checks the hidden Control's InvokeRequired and marshals
 * calls from other threads through Invoke. Returning null from InitializeLifetimeService keeps a
 * remoting proxy to this object from expiring.
 */
using Intuit.FenriVex.FactsEngine.Interfaces;
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Intuit.FenriVex.FactsEngine.Helpers
{
    public class MainThreadContextWrapper : MarshalByRefObject
    {
        private readonly Control m_control;

        private ILogger logger;

        public MainThreadContextWrapper()
        {
            m_control = new Control();
            // Creating the handle now binds the control to the constructing thread. Invoke then
            // blocks until that thread processes the call, so that thread must be pumping
            // messages.
            m_control.CreateControl();
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Initialize(ILogger logger)
        {
            this.logger = logger;
        }

        public string GetAceVariable(string aceName, out TimeSpan evaluationTime)
        {
            // If current thread is different from the owning control thread, marshal the call to the owning thread
            if (m_control.InvokeRequired)
            {
                string aceValue = string.Empty;
                TimeSpan aceEvaluationTime = TimeSpan.Zero;

                m_control.Invoke((MethodInvoker)(() => aceValue = RetrieveAceVariable(aceName, out aceEvaluationTime)));

                evaluationTime = aceEvaluationTime;
                return aceValue;
            }
            else
            {
                return RetrieveAceVariable(aceName, out evaluationTime);
            }
        }

        private string RetrieveAceVariable(string aceName, out TimeSpan evaluationTime)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            QBAceAccess aceAccess = new QBAceAccess();
            string value = aceAccess.GetACEValue(aceName);

            sw.Stop();
            // Only whole milliseconds are kept: an elapsed 12.7 ms is reported as 12 ms.
            evaluationTime = TimeSpan.FromMilliseconds(sw.ElapsedMilliseconds);
            
            return value;
        }
    }
}
