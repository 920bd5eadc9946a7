/*
 * Loads a DataSet from the XML file named first and has tellaRo.ReportToXLS write a workbook from
 * the template and script named next to the fourth argument, with an optional fifth passed on to
 * CreateXLS. Returns 2 on a wrong argument count, 1 on any exception, else 0.
 */
using System;
using System.Data;
using System.Linq;

class Program
{
    static int Main(string[] args)
    {
        // DebugXls is read by the library from the command line itself
        args = args.Where(a => a != "DebugXls").ToArray();
        if (args.Length < 4 || args.Length > 5)
        {
            Console.Error.WriteLine("usage: GenerateXls DATA.xml TEMPLATE.xlsx SCRIPT OUT [SHEET] [DebugXls]");
            return 2;
        }
        try
        {
            DataSet ds = new DataSet();
            ds.ReadXml(args[0]);
            tellaRo.ReportToXLS report = new tellaRo.ReportToXLS(ds, args[1], args[2], null);
            if (args.Length == 5)
                report.CreateXLS(args[3], args[4]);
            else
                report.CreateXLS(args[3]);
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}
