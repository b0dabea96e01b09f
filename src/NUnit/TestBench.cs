using System;
using System.Diagnostics;
using System.IO;

namespace NUnit
{
    /// <summary>
    /// An auxiliar class to implement tests for demoes
    /// </summary>
	public class TestBench
	{
        #region Internal class TestListener for tracing
        private class TestListener : TextWriterTraceListener
		{
			private bool pFailed;

			public TestListener(string logFileName) : base(new StreamWriter(logFileName))
			{
			}

            public override void Fail(string message, string detailMessage)
            {
                Failed = true;
                base.Fail(message, detailMessage);
            }

            public override void Fail(string message)
			{
				Failed = true;
                base.Fail(message);
            }

            public bool Failed
			{
				get
				{
					return pFailed;
				}
				set
				{
					pFailed = value;
				}
			}
		}
        #endregion

        #region Test launcher
        private TestListener guard;
        private bool pFailed;

        /// <summary>
        /// Run a test method and writes a log file
        /// </summary>
        /// <param name="testName">name of the test</param>
        /// <param name="testMethod">method to be called</param>
        /// <returns>true if the test was succesful</returns>
        public bool Run(string testName, TestCase testMethod)
        {
            string errorMessage;

            bool result;
			try
            {
                errorMessage = "";
                guard.Failed = false;
                result = testMethod();
                if (guard.Failed)
                {
                    result = false;
                }
            }
            catch (Exception exception)
            {
                errorMessage = exception.ToString();
                result = false;
            }
            if (!result)
            {
                if (errorMessage != "")
                    Debug.WriteLine(errorMessage);
            }
            if (!result)
            {
                pFailed = true;
            }
            return result;
        }

        /// <summary>
        /// Run a test method and writes a log file
        /// </summary>
        /// <param name="testName">name of the test</param>
        /// <param name="testMethod">method to be called</param>
        /// <returns>true if the test was succesful</returns>
        public bool Run(string testName, TestCaseWithStrings testMethod, string[] arguments)
        {
            string errorMessage;

            bool result;
            try
            {
                errorMessage = "";
                guard.Failed = false;
                result = testMethod(arguments);
                if (guard.Failed)
                {
                    result = false;
                }
            }
            catch (Exception exception)
            {
                errorMessage = exception.ToString();
                result = false;
            }
            if (!result)
            {
                if (errorMessage != "")
                    Debug.WriteLine(errorMessage);
            }
            if (!result)
            {
                pFailed = true;
            }
            return result;
        }

        /// <summary>
        /// Create an instance of TestBench
        /// </summary>
        /// <param name="logFileName">log file for the tests</param>
        public TestBench(string logFileName)
        {
            bool debugSupport = false;
#if DEBUG
            debugSupport = true;
#endif
            if (!debugSupport)
            {
                throw new Exception("Debug support missing");
            }

            Debug.Listeners.Clear();
            Debug.AutoFlush = true;
            guard = new TestListener(logFileName);
            Debug.Listeners.Add(guard);
		}
        #endregion

        /// <summary>
        /// Informs if the test bench has any failed test
        /// </summary>
		public bool Failed
		{
			get
			{
				return pFailed;
			}
		}
	}
}
