/*
 * Receives log text through a single Write method that takes a string.
 */
using Serilog;
using Serilog.Events;
using Serilog.Sinks.File;
using System.Runtime.CompilerServices;
using Serilog.Parsing;

namespace DalsaTec.Gaea.Engine
{
    public interface ILogTextTarget
    {
        void Write(string text);
    }
}
