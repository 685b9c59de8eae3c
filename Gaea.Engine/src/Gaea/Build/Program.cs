/*
 * Console entry point. It sets the application mode and logging, then exits early when a fixed
 * date has passed, when help is requested, or when too few arguments are given. Otherwise it
 * passes the arguments to EHZ.N, optionally starts a spinner, and runs a KLZ instance with them.
 * Errors are logged, shown in red, and the program waits for a key press.
 */
using A;
using Colorful;
using Console = System.Console;
using NLog;

namespace Gaea.Build
{
#nullable enable
   
internal sealed class Program
{
    public Program(){}
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    
    private static void Main(string[] args)
    {
        NBZ.mw();
        // The mode is assigned before LogService.O() runs.
        PCZ.WY = ((Gaea.ApplicationMode)JBZ.N(1368));
        Gaea.Services.Logging.LogService.O();
        // Compares local time with a date built from JBZ values; once that date has passed, a
        // message is printed and nothing else runs.
        if (System.DateTime.Now > new System.DateTime(JBZ.N(1372), JBZ.N(1376), JBZ.N(1380)))
        {
            Colorful.Console.WriteLine(ZBZ.N(4284));
            return;
        }
        // Relative paths then resolve from the executable's folder, whatever directory it was
        // launched from.
        System.Environment.CurrentDirectory = System.AppDomain.CurrentDomain.BaseDirectory;
        // Contains searches the whole command line, including the executable path, so any of the
        // three strings appearing anywhere triggers help.
        if (System.Environment.CommandLine.Contains(ZBZ.N(4490)) || System.Environment.CommandLine.Contains(ZBZ.N(4495)) || System.Environment.CommandLine.Contains(ZBZ.N(4506)) || args.Length < JBZ.N(1384))
        {
            ShowHelp();
            return;
        }
        Gaea.Build.Spinner? spinner = (Gaea.Build.Spinner?)null;
        EHZ.N(args);
        try
        {
            // A spinner is created only when FUZ.N() is true or LUZ.N() as 0 or 1 equals
            // JBZ.N(1392).
            if ((FUZ.N() || (LUZ.N() ? 1 : 0) == JBZ.N(1392)))
            {
                spinner = DHZ.N(ZBZ.N(4519), JBZ.N(1400));
                HHZ.N(spinner);
            }
            KLZ app = new KLZ();
            app.N(args);
        }
        catch (System.Exception ex)
        {
            // After logging, the message and the key wait keep the console open; Main then returns
            // normally.
            Program.Log.Error<System.Exception>(ex);
            Colorful.Console.ForegroundColor = System.Drawing.Color.Red;
            Colorful.Console.WriteLine(ZBZ.N(4552));
            Colorful.Console.ReadKey();
        }   
        finally
        {
            // The spinner is passed to MHZ.N whenever it was created, including after an
            // exception.
            if (spinner == null){} else MHZ.N(spinner);
        }
    }
    /// <summary>
    /// Each Write/WriteLine pair prints two texts on one line, and the final ReadKey holds the
    /// console open.
    /// </summary>
    private static void ShowHelp()
    {
        Colorful.Console.WriteLine(ZBZ.N(4647));
        Colorful.Console.WriteLine("");
        Colorful.Console.Write(ZBZ.N(239)); Colorful.Console.WriteLine(ZBZ.N(4770));
        Colorful.Console.Write(ZBZ.N(376)); Colorful.Console.WriteLine(ZBZ.N(4859));
        Colorful.Console.Write(ZBZ.N(498)); Colorful.Console.WriteLine(ZBZ.N(4970));
        Colorful.Console.Write(ZBZ.N(43)); Colorful.Console.WriteLine(ZBZ.N(5087));
        Colorful.Console.Write(ZBZ.N(56)); Colorful.Console.WriteLine(ZBZ.N(5196));
        Colorful.Console.Write(ZBZ.N(5309)); Colorful.Console.WriteLine(ZBZ.N(5322));
        Colorful.Console.Write(ZBZ.N(71)); Colorful.Console.WriteLine(ZBZ.N(5409));
        Colorful.Console.Write(ZBZ.N(158)); Colorful.Console.WriteLine(ZBZ.N(5498));
        Colorful.Console.Write(ZBZ.N(5601)); Colorful.Console.WriteLine(ZBZ.N(5622));
        Colorful.Console.Write(ZBZ.N(220)); Colorful.Console.WriteLine(ZBZ.N(5741));
        Colorful.Console.Write(ZBZ.N(5858)); Colorful.Console.WriteLine(ZBZ.N(5891));
        Colorful.Console.Write(ZBZ.N(6000)); Colorful.Console.WriteLine(ZBZ.N(6019));
        Colorful.Console.WriteLine("");
        Colorful.Console.WriteLine(ZBZ.N(6128));
        Colorful.Console.WriteLine(ZBZ.N(6143));
        Colorful.Console.WriteLine(ZBZ.N(6252));
        Colorful.Console.WriteLine(ZBZ.N(6343));
        System.Console.ReadKey();
    } // ShowHelp
    
} 
} // Gaea.Build
