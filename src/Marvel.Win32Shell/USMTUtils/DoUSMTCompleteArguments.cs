using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace USMTUtils
{
    /// <summary>
    /// What one run of a USMT tool hands on to the work done when it completes.
    /// </summary>
    public class DoUSMTCompleteArguments
    {
        public USMTMode Mode { get; set; }

        /// <summary>
        /// The data type that the finished run migrated.
        /// </summary>
        public MigDataType CurrentMigDataType { get; set; }

        public int ExitCode { get; set; }

        /// <summary>
        /// Called with the overall result once every run is done.
        /// </summary>
        public Action<bool> AfterCompleteWork { get; set; }

        public ISynchronizeInvoke SynchronizeInvokeObject { get; set; }

        /// <summary>
        /// The arguments of the runs still to come, by data type.
        /// </summary>
        public Dictionary<MigDataType, string> cmdArgs { get; set; }

        public string UsmtExe { get; set; }
    }
}
