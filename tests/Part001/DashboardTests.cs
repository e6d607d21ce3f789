/*
 * Drives Module1's host-facing static functions from xunit, sending most calls to one long-lived
 * STA thread that owns a WinForms control and a message loop. Strings go in as native AString
 * pointers built by HostNative. Values set through Module1 are read back by name from the results
 * control of the dashboard form's singleton. The tests share that thread and that singleton, so
 * state left by one test is still there for the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using UIFrameworkInterop;
using Xunit;

// Module1's dashboard functions as the host calls them, on one UI thread.
public unsafe class DashboardTests
{
    [DllImport("HostNative", CharSet = CharSet.Unicode)]
    private static extern AString* AStringCreate(AString* s, string text);

    /// <summary>
    /// Allocates room for one AString with AllocHGlobal, has the native AStringCreate build the
    /// text there, and returns the pointer that call gives back.
    /// </summary>
    private static AString* S(string text) => AStringCreate((AString*)Marshal.AllocHGlobal(sizeof(AString)), text);

    private static readonly Control ui = StartUi();

    private static Control StartUi()
    {
        Control control = null;
        var ready = new ManualResetEvent(false);
        // Reading Handle makes the window handle exist before ready is set, since Invoke needs a
        // handle to post to. Application.Run then keeps the message loop running to serve Invoke
        // calls, and IsBackground lets the process exit while the loop still runs.
        var thread = new Thread(() => { control = new Control(); _ = control.Handle; ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks the caller until the handle exists, so the control is usable for Invoke as soon
        // as it is returned.
        ready.WaitOne();
        return control;
    }

    /// <summary>
    /// Runs f on the UI thread and waits for its result; void host calls are wrapped in lambdas
    /// that return 0 to fit Func&lt;T&gt;.
    /// </summary>
    private static T Ui<T>(Func<T> f) => (T)ui.Invoke(f);

    /// <summary>
    /// Reads each named entry of the results control's Values on the calling thread, in the order
    /// given, so the array lines up with the expected values.
    /// </summary>
    private static object[] Values(params string[] names) => names.Select(n => CEADashboardForm.GetInstance().GetCEACtrl().Values[n]).ToArray();

    [Fact]
    public void ShowDashboard_MakesItVisibleAndInitialized()
    {
        // Holds only while nothing on the shared UI thread has shown the dashboard yet.
        Assert.False(Ui(() => Module1.isCEADashboardVisibleAndActive() || Module1.isDashboardInitialized()));
        Ui(() => { Module1.ShowDashboard(); return 0; });
        Assert.True(Ui(() => Module1.isCEADashboardVisibleAndActive() && Module1.isDashboardInitialized()));
    }

    [Fact]
    public void SessionAndIdentity_ArriveInTheResultsControl()
    {
        Assert.True(Ui(() => Module1.setSessionInvariants(S("/tmp/cache"), S("http://server/"), 1036)));
        Assert.True(Ui(() => Module1.setUserIdentity(S("user"), S("token"), S("password"), S("secret"))));
        Assert.Equal(new object[] { "/tmp/cache", "http://server/", 1036, "user", "token", "password", "secret" },
            Values("CacheDir", "ServerURL", "CultureId", "UserId", "AccessToken", "Password", "ConsumerSecret"));
    }

    [Fact]
    public void ProjectInfoAndBuildingAssumptions_ArriveInTheResultsControl()
    {
        Assert.True(Ui(() => Module1.setPIWeatherStation(S("Station 1")) && Module1.setPILongitude(-1.5f) && Module1.setPILatitude(51.5f)
            && Module1.setPIBuildingTypeId(4) && Module1.setPIBuildingType(S("School")) && Module1.setPIBuildingOperatingScheduleId(2)
            && Module1.setPIBuildingOperatingSchedule(S("24/7"))));
        Ui(() =>
        {
            Module1.setPIRevitFileName(S("a.model"));
            Module1.setPICultureInfoIdentifier(2057);
            Module1.setSIUnitType(true);
            Module1.setBAProjectAddress(S("1 Road"));
            Module1.setBAFloorArea(100.5);
            Module1.setBAExternalWallArea(200.5);
            Module1.setBARoofArea(300.5);
            Module1.setBAExteriorWindowWallRatio(0.25f);
            Module1.setBAFuelCost(1.5f);
            Module1.setBAElectricCost(0.2f);
            Module1.setBAHVACSystemId(3);
            Module1.setBAHVACSystem(S("VAV"));
            return 0;
        });
        // The key for the file name comes from nameof: "SetPIRevitFileName" without its first
        // three characters is "PIRevitFileName".
        Assert.Equal(new object[] { "Station 1", -1.5f, 51.5f, 4, "School", 2, "24/7", "a.model", 2057, true, "1 Road", 100.5, 200.5, 300.5, 0.25f, 1.5f, 0.2f, 3, "VAV" },
            Values("PIWeatherStation", "PILongitude", "PILatitude", "PIBuildingTypeId", "PIBuildingType", "PIBuildingOperatingScheduleId",
                "PIBuildingOperatingSchedule", nameof(CEAResultsCtrlLibrary.CEAResultsCtrl.SetPIRevitFileName).Substring(3), "PICultureInfoIdentifier", "SIUnitType", "BAProjectAddress", "BAFloorArea",
                "BAExternalWallArea", "BARoofArea", "BAExteriorWindowWallRatio", "BAFuelCost", "BAElectricCost", "BAHVACSystemId", "BAHVACSystem"));
    }

    [Fact]
    public void AnalysisRunAndServerCheck_AnswerByTheirInput()
    {
        // GetTempFileName creates an empty file, so this path exists, while the same path with
        // ".missing" appended does not.
        string file = Path.GetTempFileName();
        Assert.True(Ui(() => Module1.requestGBSAnaysisRun(S(file))));
        Assert.False(Ui(() => Module1.requestGBSAnaysisRun(S(file + ".missing"))));

        // Binding to port 0 lets the system pick a free loopback port. The listener stops at once
        // so that HttpListener can take that port for the server URL.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
        port.Stop();
        var server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        // Answers exactly one request by closing its response; once Close runs nothing listens on
        // the URL, and the second check reports the server offline.
        server.BeginGetContext(r => server.EndGetContext(r).Response.Close(), null);
        Assert.True(Ui(() => Module1.isServerOnline(S(url))));
        server.Close();
        Assert.False(Ui(() => Module1.isServerOnline(S(url))));
    }

    [Fact]
    public void KeyboardHook_AnswersMessage135Only()
    {
        bool handled = false;
        // Message 135 is answered with 4 and marked handled, while 256 below returns zero and
        // leaves handled false.
        Assert.Equal(new IntPtr(4), Module1.handleHwndSourceHook(IntPtr.Zero, 135, IntPtr.Zero, IntPtr.Zero, ref handled));
        Assert.True(handled);
        handled = false;
        Assert.Equal(IntPtr.Zero, Module1.handleHwndSourceHook(IntPtr.Zero, 256, IntPtr.Zero, IntPtr.Zero, ref handled));
        Assert.False(handled);
    }
}
