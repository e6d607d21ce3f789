// Stand-in for the CAD host's results control (CEAResultsCtrlLibrary.CEAResultsCtrl): keeps every
// value it is given and lists them; a run request reads its input file; the server check asks the
// server over HTTP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace CEAResultsCtrlLibrary
{
    public class CEAResultsCtrl : UserControl
    {
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        private readonly Label text = new Label { Dock = DockStyle.Fill };
        private int runs;

        public CEAResultsCtrl() => Controls.Add(text);

        private int Keep(object value, [CallerMemberName] string name = null)
        {
            Values[name.StartsWith("Set") ? name.Substring(3) : name] = value;
            text.Text = string.Join(Environment.NewLine, Values.Select(v => v.Key + ": " + v.Value));
            return 0;
        }

        public int SetSessionInvariants(string strCacheDir, string strServerURL, int nCultureId)
        {
            Keep(strCacheDir, "CacheDir");
            Keep(strServerURL, "ServerURL");
            return Keep(nCultureId, "CultureId");
        }

        public int SetUserIdentity(string strUserId, string strAccessToken, string strPassword, string strConsumerSecret)
        {
            Keep(strUserId, "UserId");
            Keep(strAccessToken, "AccessToken");
            Keep(strPassword, "Password");
            return Keep(strConsumerSecret, "ConsumerSecret");
        }

        public int RequestGBSAnalysisRun(string gbXMLFilePath)
        {
            try
            {
                File.ReadAllBytes(gbXMLFilePath);
            }
            catch (Exception)
            {
                return -1;
            }
            Keep(gbXMLFilePath);
            return ++runs;
        }

        public static int IsServerOnline(string serverUrl)
        {
            try
            {
                WebRequest request = WebRequest.Create(serverUrl);
                request.Timeout = 5000;
                request.GetResponse().Close();
                return 0;
            }
            catch (WebException e) when (e.Response != null)
            {
                e.Response.Close();
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        public int SetPIRevitFileName(string value) => Keep(value);
        public int SetPIWeatherStation(string value) => Keep(value);
        public int SetPILongitude(float value) => Keep(value);
        public int SetPILatitude(float value) => Keep(value);
        public int SetPIBuildingTypeId(int value) => Keep(value);
        public int SetPIBuildingType(string value) => Keep(value);
        public int SetPIBuildingOperatingScheduleId(int value) => Keep(value);
        public int SetPIBuildingOperatingSchedule(string value) => Keep(value);
        public int SetPICultureInfoIdentifier(int value) => Keep(value);
        public int SetSIUnitType(bool value) => Keep(value);
        public int SetBAProjectAddress(string value) => Keep(value);
        public int SetBAFloorArea(double value) => Keep(value);
        public int SetBAExternalWallArea(double value) => Keep(value);
        public int SetBARoofArea(double value) => Keep(value);
        public int SetBAExteriorWindowWallRatio(float value) => Keep(value);
        public int SetBAFuelCost(float value) => Keep(value);
        public int SetBAElectricCost(float value) => Keep(value);
        public int SetBAHVACSystemId(int value) => Keep(value);
        public int SetBAHVACSystem(string value) => Keep(value);
    }
}
