// Stand-in for the weather service (open-meteo's geocoding and forecast API), which can't be
// reached here. Cities come from a small gazetteer; the forecast is computed from the
// coordinates, the season and the hour, so the same request gets the same answer.
using System.Globalization;

namespace TormebexServer;

static class Weather
{
    static readonly (string Name, double Latitude, double Longitude)[] Cities =
    [
        ("Москва", 55.7522, 37.6156), ("Санкт-Петербург", 59.9386, 30.3141), ("Казань", 55.7887, 49.1221),
        ("Новосибирск", 55.0415, 82.9346), ("Екатеринбург", 56.8519, 60.6122), ("Сочи", 43.5992, 39.7257),
        ("Владивосток", 43.1056, 131.874), ("Мурманск", 68.9792, 33.0925), ("Минск", 53.9, 27.5667),
    ];

    public static void Routes(WebApplication app)
    {
        app.MapGet("/v1/search", (string? name, int? count) =>
        {
            var query = name?.Trim() ?? "";
            var results = Cities.Where(city => query.Length >= 2 && city.Name.StartsWith(query, StringComparison.CurrentCultureIgnoreCase))
                .Take(Math.Max(1, count ?? 10))
                .Select(city => new { name = city.Name, latitude = city.Latitude, longitude = city.Longitude })
                .ToArray();
            // As the real service does, no match means no "results" member at all.
            return results.Length == 0 ? Results.Json(new { generationtime_ms = 0.1 }) : Results.Json(new { results });
        });
        app.MapGet("/v1/forecast", (double latitude, double longitude, int? forecast_days) =>
        {
            // Local time from the longitude, as timezone=auto would give it to the hour.
            var now = DateTime.UtcNow.AddHours(Math.Round(longitude / 15));
            var hour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
            var hours = Enumerable.Range(0, 24 * Math.Clamp(forecast_days ?? 2, 1, 7)).Select(i => hour.Date.AddHours(i)).ToArray();
            return Results.Json(new
            {
                latitude, longitude,
                current = new
                {
                    time = hour.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture),
                    temperature_2m = Temperature(latitude, hour), weather_code = Code(latitude, longitude, hour),
                    wind_speed_10m = Math.Round(2 + Math.Abs(Math.Sin(latitude + hour.DayOfYear)) * 6, 1),
                    wind_direction_10m = (int)((longitude * 7 + hour.DayOfYear * 13) % 360 + 360) % 360,
                    is_day = hour.Hour is >= 7 and < 19 ? 1 : 0,
                },
                hourly = new
                {
                    time = hours.Select(at => at.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture)),
                    temperature_2m = hours.Select(at => Temperature(latitude, at)),
                    weather_code = hours.Select(at => Code(latitude, longitude, at)),
                    is_day = hours.Select(at => at.Hour is >= 7 and < 19 ? 1 : 0),
                },
            });
        });
    }

    /// <summary>Colder further north and in winter, warmest in the afternoon.</summary>
    static double Temperature(double latitude, DateTime at)
    {
        var season = -Math.Cos(2 * Math.PI * (at.DayOfYear - 15) / 365.0);
        var daily = -Math.Cos(2 * Math.PI * (at.Hour - 3) / 24.0);
        return Math.Round(30 - latitude * 0.45 + season * 14 + daily * 4, 1);
    }

    static int Code(double latitude, double longitude, DateTime at)
    {
        int[] codes = [0, 1, 2, 3, 45, 61, 71, 80, 95];
        var cold = Temperature(latitude, at) < 0;
        var code = codes[(int)(Math.Abs(latitude * 31 + longitude * 17 + at.DayOfYear * 7 + at.Hour / 6) % codes.Length)];
        return cold && code is 61 or 80 ? 71 : code;
    }
}
