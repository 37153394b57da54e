// Stand-in for the app's backend, which can't be had here: a small working replacement written from
// the app's calls. It keeps its state in memory, seeded from seed.json, and computes every reply from
// that state. Fields the app splits on commas never hold one: titles send a comma as &#44;.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Backend
{
    public class Film
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public double? CentreLat { get; set; }
        public double? CentreLon { get; set; }
        public double? SpanLat { get; set; }
        public double? SpanLon { get; set; }
    }

    public class Location
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Image { get; set; }
        public string City { get; set; }
        public int CountryId { get; set; }
        public List<int> FilmIds { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string ImageSource { get; set; }
    }

    public class User
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public string DisplayName { get; set; }
    }

    public class Photo
    {
        public string File { get; set; }
        public string Caption { get; set; }
        public long Size { get; set; }
    }

    public class VisitLog
    {
        public int Id { get; set; }
        public int LocationId { get; set; }
        public string Email { get; set; }
        public string Text { get; set; }
        public DateTime Updated { get; set; }
        public int? VisitDay { get; set; }
        public int? VisitMonth { get; set; }
        public int? VisitYear { get; set; }
        public int ReplyTo { get; set; }
        public List<Photo> Photos { get; set; }
    }

    public class Advert
    {
        public int Type { get; set; }
        public string Header { get; set; }
        public string Image { get; set; }
        public string Text { get; set; }
        public string Colour { get; set; }
        public string Link { get; set; }
    }

    // The backend's whole state. Films and countries share one shape.
    public class State
    {
        public List<Film> Films { get; set; }
        public List<Film> Countries { get; set; }
        public List<Location> Locations { get; set; }
        public List<User> Users { get; set; }
        public List<VisitLog> VisitLogs { get; set; }
        public List<Advert> Adverts { get; set; }
        public Dictionary<string, string> Sessions { get; } = new Dictionary<string, string>();
        public List<Dictionary<string, string>> Suggestions { get; } = new List<Dictionary<string, string>>();
        public List<string> ResetMails { get; } = new List<string>();
    }

    public static class Server
    {
        // Starts the backend on 127.0.0.1 (port 0 takes a free one) and returns it with its state.
        public static (WebApplication objApp, State objState) Start(int intPort)
        {
            WebApplicationBuilder objBuilder = WebApplication.CreateBuilder();
            objBuilder.Logging.ClearProviders();
            WebApplication objApp = objBuilder.Build();
            objApp.Urls.Add("http://127.0.0.1:" + intPort);
            State objState;
            using (Stream objSeed = typeof(Server).Assembly.GetManifestResourceStream("seed.json"))
            {
                objState = JsonSerializer.Deserialize<State>(objSeed);
            }
            Map(objApp, objState);
            objApp.StartAsync().GetAwaiter().GetResult();
            return (objApp, objState);
        }

        public static void Main(string[] args)
        {
            WebApplication objApp = Start(args.Length > 0 ? int.Parse(args[0]) : 0).objApp;
            Console.WriteLine("Backend stand-in listening on " + objApp.Urls.First());
            objApp.WaitForShutdown();
        }

        private static string Number(double? dblValue)
        {
            return dblValue.HasValue ? dblValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "NULL";
        }

        private static string Encode(string strText)
        {
            return WebUtility.HtmlEncode(strText).Replace(",", "&#44;");
        }

        private static string CountryName(State objState, Location objLocation)
        {
            return objState.Countries.First(objCountry => objCountry.Id == objLocation.CountryId).Name;
        }

        private static string Query(HttpContext objContext, string strName)
        {
            return objContext.Request.Query[strName].FirstOrDefault() ?? "";
        }

        // The e-mail of the session's user, or null for an unknown session.
        private static string SessionUser(State objState, string strSession)
        {
            return objState.Sessions.TryGetValue(strSession, out string strEmail) ? strEmail : null;
        }

        private static string NewSession(State objState, string strEmail)
        {
            string strSession = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            objState.Sessions[strSession] = strEmail;
            return strSession;
        }

        private static string VisitDate(VisitLog objLog)
        {
            if (!objLog.VisitYear.HasValue)
            {
                return "";
            }
            string strMonth = objLog.VisitMonth.HasValue ? System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(objLog.VisitMonth.Value) + " " : "";
            string strDay = objLog.VisitDay.HasValue && objLog.VisitMonth.HasValue ? objLog.VisitDay + " " : "";
            return "Visited " + strDay + strMonth + objLog.VisitYear;
        }

        private static void Map(WebApplication objApp, State objState)
        {
            // Every reply is plain text, computed from the state under its lock, which tests take too.
            void Reply(string strPath, Func<HttpContext, string> fnReply)
            {
                objApp.Map("/app/" + strPath, (HttpContext objContext) =>
                {
                    lock (objState)
                    {
                        return Results.Text(fnReply(objContext));
                    }
                });
            }

            string ListPlaces(List<Film> lstPlaces)
            {
                return string.Concat(lstPlaces.Select(objPlace => objPlace.Id + "," + objPlace.Name + "," + Number(objPlace.CentreLat) + "," + Number(objPlace.CentreLon)
                    + "," + Number(objPlace.SpanLat) + "," + Number(objPlace.SpanLon) + "\r\n"));
            }

            Reply("list-films.php", objContext => ListPlaces(objState.Films));
            Reply("list-countries.php", objContext => ListPlaces(objState.Countries));

            Reply("list-latest-locations.php", objContext => string.Concat(objState.Locations.OrderByDescending(objLocation => objLocation.Id)
                .Select(objLocation => objLocation.Id + "," + Encode(objLocation.Title) + "," + objLocation.Image + "," + objLocation.City + "," + CountryName(objState, objLocation) + "\r\n")));

            // Only locations with coordinates are listed for a film or a country, as their maps pin each one.
            Reply("list-locations.php", objContext =>
            {
                int intKey = int.TryParse(Query(objContext, "key"), out int intParsed) ? intParsed : 0;
                bool blnFilm = Query(objContext, "requestType") == "film";
                return string.Concat(objState.Locations
                    .Where(objLocation => objLocation.Latitude.HasValue && (blnFilm ? objLocation.FilmIds.Contains(intKey) : objLocation.CountryId == intKey))
                    .Select(objLocation => objLocation.Id + "," + Encode(objLocation.Title) + "," + objLocation.Image + "," + objLocation.City + "," + CountryName(objState, objLocation)
                        + "," + Number(objLocation.Latitude) + "," + Number(objLocation.Longitude) + "\r\n"));
            });

            Reply("display-location.php", objContext =>
            {
                Location objLocation = objState.Locations.FirstOrDefault(objFound => objFound.Id.ToString() == Query(objContext, "key"));
                if (objLocation == null)
                {
                    return "0";
                }
                string strFilms = string.Concat(objState.Films.Where(objFilm => objLocation.FilmIds.Contains(objFilm.Id)).Select(objFilm => "<em>" + WebUtility.HtmlEncode(objFilm.Name) + "</em><br/>"));
                return string.Join("<LineEnd>\r\n", objLocation.Id, Encode(objLocation.Title), Encode(objLocation.Description), objLocation.City + ", " + CountryName(objState, objLocation),
                    objLocation.Image, strFilms == "" ? "NULL" : strFilms, Number(objLocation.Latitude), Number(objLocation.Longitude), objLocation.ImageSource ?? "NULL");
            });

            // Advert N is the N-th from 0; past the last it starts again at the first.
            Reply("get-ads.php", objContext =>
            {
                if (objState.Adverts.Count == 0)
                {
                    return "0";
                }
                int intIndex = (int.TryParse(Query(objContext, "key"), out int intKey) ? Math.Max(intKey, 0) : 0) % objState.Adverts.Count;
                Advert objAdvert = objState.Adverts[intIndex];
                return string.Join("<fieldend>", objAdvert.Type, objAdvert.Header ?? "NULL", objAdvert.Image ?? "NULL", objAdvert.Text ?? "NULL", objAdvert.Colour ?? "NULL",
                    objAdvert.Link ?? "NULL", intIndex == objState.Adverts.Count - 1 ? "1" : "0");
            });

            Reply("display-visits.php", objContext =>
            {
                string strEmail = SessionUser(objState, Query(objContext, "user"));
                List<VisitLog> lstLogs = objState.VisitLogs.Where(objLog => objLog.LocationId.ToString() == Query(objContext, "key"))
                    .OrderByDescending(objLog => objLog.Updated).ThenByDescending(objLog => objLog.Id).ToList();
                if (lstLogs.Count == 0)
                {
                    return "0,There are no visit logs for this location";
                }
                // Each record ends with the record terminator, the last one too.
                return string.Concat(lstLogs.Select(objLog => string.Join("<LineEnd>\r\n", objLog.Id,
                    objState.Users.First(objUser => objUser.Email == objLog.Email).DisplayName, objLog.Text, objLog.Email == strEmail ? "1" : "0",
                    "Updated " + objLog.Updated.ToString("d MMM yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture), VisitDate(objLog),
                    string.Join("<VisitImageEnd>\r\n", objLog.Photos.Select(objPhoto => objPhoto.File + "<VisitImageFieldEnd>\r\n" + objPhoto.Caption))) + "<RecordEnd>\r\n"));
            });
            Reply("create_user.php", objContext =>
            {
                string strEmail = Query(objContext, "email");
                if (objState.Users.Any(objUser => objUser.Email == strEmail))
                {
                    return "0,This e-mail address is registered already";
                }
                User objNew = new User { Email = strEmail, Password = Query(objContext, "password"), DisplayName = Query(objContext, "displayname") };
                objState.Users.Add(objNew);
                return "1,Account created," + objNew.DisplayName + "," + objNew.Email + "," + NewSession(objState, objNew.Email);
            });

            Reply("login.php", objContext =>
            {
                User objUser = objState.Users.FirstOrDefault(objFound => objFound.Email == Query(objContext, "username"));
                if (objUser == null)
                {
                    return "0,No account has this e-mail address";
                }
                if (objUser.Password != Query(objContext, "password"))
                {
                    return "0,The password is wrong";
                }
                return "1," + objUser.DisplayName + "," + objUser.Email + "," + NewSession(objState, objUser.Email);
            });

            // There is no mail server: the mail that would be sent is kept.
            Reply("request-password-reset.php", objContext =>
            {
                string strEmail = Query(objContext, "email");
                if (!objState.Users.Any(objUser => objUser.Email == strEmail))
                {
                    return "0,No account has this e-mail address";
                }
                objState.ResetMails.Add(strEmail);
                return "1,A reset link has been sent to " + strEmail;
            });

            Reply("update-account-details.php", objContext =>
            {
                User objUser = objState.Users.FirstOrDefault(objFound => objFound.Email == SessionUser(objState, Query(objContext, "session")));
                string strEmail = Query(objContext, "email");
                if (objUser == null)
                {
                    return "0<fieldend>Your session has expired; please log in again";
                }
                if (objUser.Password != Query(objContext, "opassword"))
                {
                    return "0<fieldend>The current password is wrong";
                }
                if (strEmail != objUser.Email && objState.Users.Any(objOther => objOther.Email == strEmail))
                {
                    return "0<fieldend>This e-mail address is registered already";
                }
                foreach (string strSession in objState.Sessions.Where(objPair => objPair.Value == objUser.Email).Select(objPair => objPair.Key).ToList())
                {
                    objState.Sessions[strSession] = strEmail;
                }
                objState.VisitLogs.Where(objLog => objLog.Email == objUser.Email).ToList().ForEach(objLog => objLog.Email = strEmail);
                objUser.Email = strEmail;
                objUser.DisplayName = Query(objContext, "displayname");
                if (Query(objContext, "npassword") != "")
                {
                    objUser.Password = Query(objContext, "npassword");
                }
                return "1<fieldend>Account details updated";
            });

            Reply("add-suggestion.php", objContext =>
            {
                if (SessionUser(objState, Query(objContext, "user")) == null)
                {
                    return "0,Please log in to suggest a location";
                }
                objState.Suggestions.Add(new[] { "user", "title", "country", "city", "films", "description", "mapLink" }.ToDictionary(strName => strName, strName => Query(objContext, strName)));
                return "1,Suggestion received";
            });

            Reply("add-visit-log.php", objContext =>
            {
                string strEmail = SessionUser(objState, Query(objContext, "user"));
                if (strEmail == null)
                {
                    return "0,Please log in to log a visit";
                }
                if (!objState.Locations.Any(objLocation => objLocation.Id.ToString() == Query(objContext, "location")))
                {
                    return "0,There is no such location";
                }
                int? Part(string strName) => int.TryParse(Query(objContext, strName), out int intValue) ? intValue : (int?)null;
                VisitLog objLog = new VisitLog
                {
                    Id = objState.VisitLogs.Select(objOld => objOld.Id).DefaultIfEmpty(0).Max() + 1,
                    LocationId = int.Parse(Query(objContext, "location")),
                    Email = strEmail,
                    Text = Query(objContext, "visitLogText"),
                    Updated = DateTime.Now,
                    VisitDay = Part("visitDay"),
                    VisitMonth = Part("visitMonth"),
                    VisitYear = Part("visitYear"),
                    ReplyTo = Part("replyTo") ?? 0,
                    Photos = new List<Photo>()
                };
                objState.VisitLogs.Add(objLog);
                return "1," + objLog.Id;
            });

            objApp.MapPost("/app/upload.php", async (HttpContext objContext) =>
            {
                IFormCollection objForm = await objContext.Request.ReadFormAsync();
                IFormFile objFile = objForm.Files["file"];
                lock (objState)
                {
                    string strEmail = SessionUser(objState, Query(objContext, "user"));
                    VisitLog objLog = objState.VisitLogs.FirstOrDefault(objFound => objFound.Id.ToString() == Query(objContext, "visit"));
                    if (strEmail == null || objLog == null || objLog.Email != strEmail)
                    {
                        return Results.Text("0,This visit log is not yours");
                    }
                    if (objFile == null || objFile.Length == 0)
                    {
                        return Results.Text("0,No photo was sent");
                    }
                    objLog.Photos.Add(new Photo { File = "visit-" + objLog.Id + "-" + (objLog.Photos.Count + 1) + Path.GetExtension(objFile.FileName), Caption = Path.GetFileNameWithoutExtension(objFile.FileName), Size = objFile.Length });
                    return Results.Text("1,Photo uploaded");
                }
            });

            Reply("delete-visit-log.php", objContext =>
            {
                VisitLog objLog = objState.VisitLogs.FirstOrDefault(objFound => objFound.Id.ToString() == Query(objContext, "key"));
                if (objLog == null || objLog.Email != SessionUser(objState, Query(objContext, "user")))
                {
                    return "0,This visit log is not yours";
                }
                objState.VisitLogs.Remove(objLog);
                return "1,The visit log and its photos are deleted";
            });
        }
    }
}
