// Plays the CAD host's part for the dashboard interop: makes host strings, calls Module1's
// dashboard functions, prints each answer and keeps the dashboard shown until it is closed.
// Arguments (optional): the analysis input file, the server URL to check.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// The class is unsafe because the host strings are raw AString pointers that it passes to Module1.
/// </summary>
internal static unsafe class Program
{
    /// <summary>
    /// The text is marshalled as UTF-16 (CharSet.Unicode), and the first argument is the unmanaged
    /// block that S hands in.
    /// </summary>
    [DllImport("HostNative", CharSet = CharSet.Unicode)]
    private static extern AString* AStringCreate(AString* s, string text);

    /// <summary>
    /// Each call allocates a new unmanaged block of sizeof(AString) bytes and passes it to
    /// AStringCreate with the text; the returned pointer is what the Module1 functions take as a
    /// host string.
    /// </summary>
    private static AString* S(string text) => AStringCreate((AString*)Marshal.AllocHGlobal(sizeof(AString)), text);

    /// <summary>
    /// For example, Print("setBAFloorArea", "(void)") writes "setBAFloorArea -&gt; (void)".
    /// </summary>
    private static void Print(string call, object answer) => Console.WriteLine(call + " -> " + answer);

    /// <summary>
    /// Windows Forms expects its UI thread to be a single-threaded apartment, and this thread later
    /// runs the dashboard's message loop.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // Without arguments, the input is Sample.xml in the program's folder and the server is the
        // local URL on the next line.
        string input = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sample.xml");
        string server = args.Length > 1 ? args[1] : "http://localhost:8080/";

        // These two queries run before ShowDashboard, so their answers can be compared with the
        // same queries after it.
        Print("isDashboardInitialized", Module1.isDashboardInitialized());
        Print("isCEADashboardVisibleAndActive", Module1.isCEADashboardVisibleAndActive());
        // The cache folder is under the user's temp folder, and the culture id is the same value
        // that setPICultureInfoIdentifier gets below.
        Print("setSessionInvariants", Module1.setSessionInvariants(S(Path.Combine(Path.GetTempPath(), "dashboard-cache")), S(server), 1033));
        Print("setUserIdentity", Module1.setUserIdentity(S("sample.user"), S("sample-access-token"), S("sample-password"), S("sample-consumer-secret")));
        // The setters that return nothing are printed as "(void)" so that every call still leaves
        // one line in the output.
        Module1.setPIRevitFileName(S("SampleBuilding.model"));
        Print(nameof(Module1.setPIRevitFileName), "(void)");
        Print("setPIWeatherStation", Module1.setPIWeatherStation(S("Station 725030")));
        Print("setPILongitude", Module1.setPILongitude(-73.97f));
        Print("setPILatitude", Module1.setPILatitude(40.78f));
        Print("setPIBuildingTypeId", Module1.setPIBuildingTypeId(7));
        Print("setPIBuildingType", Module1.setPIBuildingType(S("Office")));
        Print("setPIBuildingOperatingScheduleId", Module1.setPIBuildingOperatingScheduleId(3));
        Print("setPIBuildingOperatingSchedule", Module1.setPIBuildingOperatingSchedule(S("12/5 Facility")));
        Module1.setPICultureInfoIdentifier(1033);
        Print("setPICultureInfoIdentifier", "(void)");
        Module1.setSIUnitType(true);
        Print("setSIUnitType", "(void)");
        Module1.setBAProjectAddress(S("1 Sample Street, Sample Town"));
        Print("setBAProjectAddress", "(void)");
        Module1.setBAFloorArea(1250.0);
        Print("setBAFloorArea", "(void)");
        Module1.setBAExternalWallArea(860.5);
        Print("setBAExternalWallArea", "(void)");
        Module1.setBARoofArea(420.25);
        Print("setBARoofArea", "(void)");
        Module1.setBAExteriorWindowWallRatio(0.4f);
        Print("setBAExteriorWindowWallRatio", "(void)");
        Module1.setBAFuelCost(0.9f);
        Print("setBAFuelCost", "(void)");
        Module1.setBAElectricCost(0.15f);
        Print("setBAElectricCost", "(void)");
        Module1.setBAHVACSystemId(2);
        Print("setBAHVACSystemId", "(void)");
        Module1.setBAHVACSystem(S("Central VAV"));
        Print("setBAHVACSystem", "(void)");
        // The label carries the input path, so a failed run shows which file was asked for.
        Print(nameof(Module1.requestGBSAnaysisRun) + " " + input, Module1.requestGBSAnaysisRun(S(input)));
        Print("isServerOnline " + server, Module1.isServerOnline(S(server)));
        bool handled = false;
        // The window handle and message parameters are zero, and handled is passed by reference so
        // that the value the hook leaves in it is printed.
        IntPtr answer = Module1.handleHwndSourceHook(IntPtr.Zero, 135, IntPtr.Zero, IntPtr.Zero, ref handled);
        Print("handleHwndSourceHook(msg 135)", answer + ", handled " + handled);

        Module1.ShowDashboard();
        // DoEvents processes the window messages already queued by ShowDashboard, so the queries
        // below see the form's updated state.
        Application.DoEvents();
        Print("ShowDashboard", "(void)");
        Print("isDashboardInitialized", Module1.isDashboardInitialized());
        Print("isCEADashboardVisibleAndActive", Module1.isCEADashboardVisibleAndActive());
        // Application.Run shows the form and returns only when it is closed, which ends the
        // program.
        Application.Run(UIFrameworkInterop.CEADashboardForm.GetInstance());
    }
}
