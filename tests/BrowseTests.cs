/*
 * Checks the three list tabs, and the maps behind them, against the films, countries and locations
 * the backend serves. Rows are compared in screen order after carriage returns are dropped, so
 * each expected block asserts both content and order. Map tests start the app in de-DE, where the
 * decimal separator is a comma; the expected pin and region values show that the coordinates are
 * still read as the same numbers.
 */
using System.Linq;
using Xamarin.Forms.Maps;
using Xunit;

namespace TordeNia.Tests
{
    public class BrowseTests
    {
        [Fact]
        public void MoviesTabListsTheServersFilms()
        {
            AppSession objSession = new AppSession();

            string strScreen = objSession.WaitForScreen("Row: Dr. No");
            // The three films must appear in this exact order, one per line.
            Assert.Contains("Row: Goldfinger\nRow: Skyfall\nRow: Dr. No", strScreen.Replace("\r", ""));

            // A failed request is shown, on the Countries tab and then on this one.
            int intAlerts = objSession.Host.Alerts.Count;
            AppSession.ServerDown = true;
            objSession.Host.SelectTab("Countries");
            objSession.Host.SelectTab("Movies");
            // Only alerts added after the count taken above are counted; two Error alerts mean
            // each tab made its own failing request.
            Assert.True(objSession.Host.WaitFor(() => objSession.Host.Alerts.Skip(intAlerts).Count(objAlert => objAlert.Title == "Error") == 2), objSession.Host.Screen());
        }

        [Fact]
        public void TappingAFilmListsItsLocations()
        {
            AppSession objSession = new AppSession();
            objSession.WaitForScreen("Row: Skyfall");

            objSession.Host.SelectRow("Skyfall");

            string strScreen = objSession.WaitForScreen("Label: Skyfall locations");
            objSession.WaitForScreen("Row: Old Royal Naval College Painted Hall - London, United Kingdom");
            Assert.Contains("Row: Glen Etive - Glencoe, United Kingdom", objSession.Host.Screen());
        }

        [Fact]
        public void FilmMapPinsEachLocationInTheFilmsRegionAndAFilmWithoutCentreHidesTheMap()
        {
            AppSession objSession = new AppSession(strCulture: "de-DE");
            objSession.WaitForScreen("Row: Goldfinger");
            objSession.Host.SelectRow("Goldfinger");
            objSession.WaitForScreen("Row: Stoke Park");

            objSession.Host.SelectTab("Map");

            Map objMap = objSession.Host.Find<Map>();
            // Pins follow the order of the film's location list, and each carries the location
            // title as its label.
            Assert.Equal(new[] { "Furka Pass", "Stoke Park", "Old Royal Naval College Painted Hall" }, objSession.Host.Run(() => objMap.Pins.Select(objPin => objPin.Label).ToArray()));
            Assert.Equal(51.5403, objMap.Pins[1].Position.Latitude);
            Assert.Equal("Stoke Poges, United Kingdom", objMap.Pins[1].Address);
            // The visible region is checked as centre latitude, centre longitude, latitude span
            // and longitude span.
            Assert.Equal((49.5, 4.0, 8.0, 12.0), (objMap.VisibleRegion.Center.Latitude, objMap.VisibleRegion.Center.Longitude, objMap.VisibleRegion.LatitudeDegrees, objMap.VisibleRegion.LongitudeDegrees));

            objSession.Host.GoBack();
            objSession.Host.SelectRow("Dr. No");
            objSession.WaitForScreen("Label: Dr. No locations");
            objSession.Host.SelectTab("Map");
            // A film without a centre gets the label and no map element.
            string strScreen = objSession.WaitForScreen("Label: A map for this movie is currently unavailable");
            Assert.DoesNotContain("Map:", strScreen);
        }

        [Fact]
        public void CountriesTabListsTheServersCountries()
        {
            AppSession objSession = new AppSession();

            objSession.Host.SelectTab("Countries");

            string strScreen = objSession.WaitForScreen("Row: Jamaica");
            Assert.Contains("Row: United Kingdom\nRow: Switzerland\nRow: Jamaica", strScreen.Replace("\r", ""));
        }

        [Fact]
        public void TappingACountryListsItsLocationsAndMapsThem()
        {
            AppSession objSession = new AppSession(strCulture: "de-DE");
            objSession.Host.SelectTab("Countries");
            objSession.WaitForScreen("Row: Switzerland");

            objSession.Host.SelectRow("Switzerland");

            objSession.WaitForScreen("Label: Bond locations in Switzerland");
            objSession.WaitForScreen("Row: Furka Pass - Obergoms");
            objSession.Host.SelectTab("Map");
            Map objMap = objSession.Host.Find<Map>();
            Assert.Equal("Furka Pass", objMap.Pins.Single().Label);
            // The country's region is checked the same way as the film's region: centre, then the
            // two spans.
            Assert.Equal((46.8, 8.2, 2.0, 4.0), (objMap.VisibleRegion.Center.Latitude, objMap.VisibleRegion.Center.Longitude, objMap.VisibleRegion.LatitudeDegrees, objMap.VisibleRegion.LongitudeDegrees));
            // The pin's info window opens the location's details.
            Assert.True(objSession.Host.Run(() => objMap.Pins.Single().SendInfoWindowClick()));
            objSession.WaitForScreen("Label: Obergoms, Switzerland");
            objSession.Host.GoBack();

            // Two GoBack calls leave the details page and then the country's tabs, returning to
            // the country list.
            objSession.Host.GoBack();
            objSession.Host.SelectRow("Jamaica");
            objSession.WaitForScreen("Row: Laughing Waters, Ocho Rios");
            objSession.Host.SelectTab("Map");
            // Jamaica has locations but no map, so the Map tab shows the unavailable label.
            objSession.WaitForScreen("Label: A map for this country is currently unavailable");
        }

        [Fact]
        public void LatestTabListsTheNewestLocationsFirst()
        {
            AppSession objSession = new AppSession();

            objSession.Host.SelectTab("Latest");

            string strScreen = objSession.WaitForScreen("Row: Furka Pass").Replace("\r", "");
            // Newest first: the three most recent locations appear in this order.
            Assert.Contains("Row: Crab Key lookout - Falmouth, Jamaica\nRow: Laughing Waters, Ocho Rios - Ocho Rios, Jamaica\nRow: Old Royal Naval College Painted Hall - London, United Kingdom", strScreen);
        }
    }
}
