// Does the host's part, as MainActivity does on Android: starts the headless host, opens the app's
// SQLite file in the user's personal folder, creates the app, starts it and prints its main screen.
// Given no address, it starts the backend stand-in on a free 127.0.0.1 port; else it uses the one given.
using System;
using System.IO;
using System.Linq;
using HeadlessHost;

string strServerUrl = args.Length > 0 ? args[0] : Backend.Server.Start(0).objApp.Urls.First();
Host objHost = Host.Start();
TordeNia.App.pstrServerUrl = strServerUrl.TrimEnd('/');
string strDBFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "TordeNia.db3");
TordeNia.App objApp = objHost.Run(() => new TordeNia.App(strDBFilePath));
objHost.Show(objApp);
// The films and the banner advert arrive from the backend.
objHost.WaitFor(() => objHost.Screen().Contains("Row: ") && objHost.Screen().Split('\n').Count(strLine => strLine.StartsWith("Label: ")) > 1, 5000);
Console.Write(objHost.Screen());
