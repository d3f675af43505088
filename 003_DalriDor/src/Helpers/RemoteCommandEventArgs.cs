/*
 * Event data carrying one command path string, set at construction and read-only afterwards.
 */
using System;

namespace DalriDor.Helpers
{
    public class RemoteCommandEventArgs : EventArgs
    {
        public RemoteCommandEventArgs(string commandPath)
        {
            CommandPath = commandPath;
        }

        public string CommandPath { get; private set; }
    }
}
