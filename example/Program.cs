// Does the host's part, as MainActivity does on Android: starts the headless host, opens the app's
// SQLite file in the user's personal folder, creates the app, starts it and prints its main screen.
using System;
using System.IO;
using HeadlessHost;
using Xamarin.Essentials;

Host objHost = Host.Start();
// The backend stand-in does not exist yet, so the device runs off line.
HeadlessDevice.SetOnline(false);
string strDBFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "TordeNia.db3");
TordeNia.App objApp = objHost.Run(() => new TordeNia.App(strDBFilePath));
objHost.Show(objApp);
objHost.WaitFor(() => objHost.CurrentPage.IsPlatformEnabled, 2000);
System.Threading.Thread.Sleep(500);
Console.Write(objHost.Screen());
foreach (Exception ex in objHost.MainThread.Errors)
{
    Console.Error.WriteLine(ex);
}
