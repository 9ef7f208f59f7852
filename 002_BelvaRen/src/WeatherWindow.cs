/*
 * Shows a weather forecast window for a typed city. Load first resolves the name to coordinates
 * through the geocoding service, then fetches current and hourly conditions and hands them to
 * Paint. Paint rebuilds the body panel with the current reading and up to three six-hour slots.
 * The window's linked cancellation source, cancelled on close, stops in-flight requests and keeps
 * Load from touching the UI afterwards. The last good city is saved as a preference and reused on
 * the next open.
 */
using System;
using System.Runtime.InteropServices;
using System.Globalization;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace BelvaRen;

internal sealed class WeatherWindow : Window
{
  /// <summary>
  /// One client is shared by every window, so all requests use the 10-second timeout. A timeout
  /// surfaces as a cancellation that is not caused by closing.
  /// </summary>
  static readonly HttpClient Http=new(){Timeout=TimeSpan.FromSeconds(10)};
  static readonly string[] Periods=["Ночь","Утро","День","Вечер"];
  // BELVAREN_WEATHER, a base address, sends both requests to a stand-in of the weather service.
  static readonly string? Local=Environment.GetEnvironmentVariable("BELVAREN_WEATHER") is {Length:>0} local?local.TrimEnd('/')+"/":null;
  /// <summary>
  /// The linked source is cancelled by either the caller's token or this window closing.
  /// </summary>
  public WeatherWindow(LocalStore store,CancellationToken token)
  {
    var lifetime=CancellationTokenSource.CreateLinkedTokenSource(token);
    var query=Ui.Input("Город");
    query.Text=store.ReadPreference("weather-city")??"Москва";
    query.FontFamily=Ui.Font;query.MaxLength=70;
    var search=RosterIcons.DialogAction("Найти");
    var top=new Grid{ColumnDefinitions=new("*,Auto"),ColumnSpacing=4};
    Ui.Add(top,query,0,0);Ui.Add(top,search,0,1);
    var body=new StackPanel{Spacing=5};
    var credit=new Button{Content=Ui.PixelText("Open-Meteo",10,false,Ui.Link),Padding=new(0),Background=Brushes.Transparent,BorderThickness=new(0),HorizontalAlignment=HorizontalAlignment.Right};
    DeskChrome.ButtonSurface(credit);
    credit.Click+=(_,_)=>Launcher.LaunchUriAsync(new("https://open-meteo.com/"));
    var layout=new Grid{RowDefinitions=new("Auto,*,Auto"),Margin=new(8),RowSpacing=5};
    Ui.Add(layout,top,0,0);Ui.Add(layout,Ui.Well(body),1,0);Ui.Add(layout,credit,2,0);
    DeskChrome.ApplyDialog(this,"Погода",310,270,layout);
    async Task Load()
    {
      // A disabled search button means a load is already running, so Enter, click or Opened cannot
      // start overlapping requests.
      var cityName=query.Text?.Trim()??"";if(cityName.Length<2||!search.IsEnabled)return;
      search.IsEnabled=false;var stop=lifetime.Token;
      body.Children.Clear();body.Children.Add(Ui.PixelText("Загрузка прогноза…",11));
      try
      {
        var result=await Http.GetFromJsonAsync<Locations>((Local??"https://geocoding-api.open-meteo.com/")+"v1/search?count=1&language=ru&name="+Uri.EscapeDataString(cityName),stop);
        // The list pattern accepts only exactly one result. A null or empty array shows "not
        // found".
        if(result?.Results is not[var city]){body.Children.Clear();body.Children.Add(Ui.PixelText("Город не найден.",11));return;}
        // Invariant formatting keeps a dot as the decimal separator under a Russian UI culture.
        var coordinates=FormattableString.Invariant($"latitude={city.Latitude}&longitude={city.Longitude}");
        var url=(Local??"https://api.open-meteo.com/")+"v1/forecast?"+coordinates+"&current=temperature_2m,weather_code,wind_speed_10m,wind_direction_10m,is_day&hourly=temperature_2m,weather_code,is_day&forecast_days=2&wind_speed_unit=ms&timezone=auto";
        var forecast=await Http.GetFromJsonAsync<Forecast>(url,stop);if(forecast?.Current==null)throw new IOException();
        // The window may have closed during the awaits, so the body is left alone.
        if(lifetime.IsCancellationRequested)return;
        // The city is stored only after a successful paint, so a misspelled name never replaces
        // the saved one.
        Paint(body,city.Name,forecast);store.WritePreference("weather-city",cityName);
      }
      catch(OperationCanceledException)when(lifetime.IsCancellationRequested){}
      catch(Exception error) when(error is HttpRequestException or IOException or JsonException or OperationCanceledException or SqliteException)
      {body.Children.Clear();body.Children.Add(Ui.PixelText("Прогноз недоступен. Попробуйте ещё раз.",11));}
      finally{if(!lifetime.IsCancellationRequested)search.IsEnabled=true;}
    }
    search.Click+=(_,_)=>Load();
    query.KeyDown+=(_,args)=>{if(args.Key==Key.Enter){args.Handled=true;_=Load();}};
    Opened+=(_,_)=>Load();Closed+=(_,_)=>{lifetime.Cancel();lifetime.Dispose();};
  }
  static void Paint(StackPanel body,string city,Forecast forecast)
  {
    var now=forecast.Current;
    body.Children.Clear();body.Children.Add(Ui.PixelText(city,13,true));
    var values=new StackPanel{Spacing=4};
    values.Children.Add(Ui.PixelText(Temperature(now.Temperature),22,true,Ui.Link));
    string[] directions=["С","СВ","В","ЮВ","Ю","ЮЗ","З","СЗ"];
    // Degrees are rounded to the nearest 45° sector, and +8 keeps the index non-negative. For
    // example, 350/45 is 7.78, which rounds to 8, and (8+8)%8 is 0, giving "С".
    values.Children.Add(Ui.PixelText($"Ветер: {directions[((int)Math.Round(now.Direction/45d)+8)%8]}, {now.Wind:0.#} м/с",11));
    body.Children.Add(Ui.Row(WeatherGlyph(now.Code,now.IsDay!=0,true),values));
    body.Children.Add(Ui.PixelText(Description(now.Code),11));
    var hourly=forecast.Hourly;
    // Without hourly data or a parsable current time, only the current block is shown.
    if(hourly==null||!DateTime.TryParse(now.Time,CultureInfo.InvariantCulture,DateTimeStyles.None,out var current))return;
    var grid=new Grid{ColumnDefinitions=new("*,*,*"),Margin=new(0,6,0,0)};
    // This takes the first three future slots on hours divisible by 6, skipping entries whose
    // arrays are short or whose values are null. At 14:15 it picks 18:00 (Вечер), 00:00 (Ночь) and
    // 06:00 (Утро).
    for(int i=0,row=0;i<hourly.Time.Length&&row<3;i++)
    {
      if(!DateTime.TryParse(hourly.Time[i],CultureInfo.InvariantCulture,DateTimeStyles.None,out var at)||at<=current||at.Hour%6!=0||
         i>=hourly.Temperature.Length||i>=hourly.Code.Length||i>=hourly.IsDay.Length||hourly.Temperature[i] is not double degrees||
         hourly.Code[i] is not int code)continue;
      var cell=new StackPanel();cell.Children.Add(Ui.PixelText(Periods[at.Hour/6],10,false,Ui.Muted));
      cell.Children.Add(Ui.Row(WeatherGlyph(code,hourly.IsDay[i]!=0,false),Ui.PixelText(Temperature(degrees),11)));
      Ui.Add(grid,cell,0,row++);
    }
    body.Children.Add(grid);
  }
  /// <summary>
  /// Positive values get a plus sign, so 12.6 becomes "+13 °C".
  /// </summary>
  static string Temperature(double value)=>value.ToString("+0;-0;0",CultureInfo.InvariantCulture)+" °C";
  /// <summary>
  /// The order of the arms matters. 96 and 99 match before &gt;=95, so 95 alone reads "Гроза". Any
  /// unlisted code, such as 61, falls through to "Дождь".
  /// </summary>
  static string Description(int code)=>code switch{0=>"Ясно",1 or 2=>"Переменная облачность",3=>"Пасмурно",45 or 48=>"Туман",51 or 53 or 55=>"Морось",56 or 57 or 66 or 67=>"Ледяной дождь",71 or 73 or 75 or 77 or 85 or 86=>"Снег",80 or 81 or 82=>"Ливень",96 or 99=>"Гроза с градом",>=95=>"Гроза",_=>"Дождь"};
  static Image WeatherGlyph(int code,bool day,bool large)
  {
    var size=large?58:35;
    // The tuple holds sprite column indexes in this order: small day, small night, large day,
    // large night.
    var columns=code switch{0=>(6,18,6,49),1 or 2=>(5,17,5,48),3=>(15,15,15,15),45 or 48=>(12,12,24,60),56 or 57 or 66 or 67=>(2,21,2,67),71 or 73 or 75 or 77 or 85 or 86=>(16,22,3,52),80 or 81 or 82=>(8,21,8,51),96 or 99=>(7,19,36,66),>=95=>(7,19,7,63),_=>(0,20,0,50)};
    var column=large?(day?columns.Item3:columns.Item4):(day?columns.Item1:columns.Item2);
    // The column index times the size gives the crop's x offset. Code 3, large and day, gives
    // 15*58, which is 870, on the "weather-58" sheet.
    return new Image{Width=size,Height=size,Stretch=Stretch.Fill,Source=new CroppedBitmap(RosterIcons.Get("weather-"+size),new(column*size,0,size,size))};
  }
  record City(string Name,double Latitude,double Longitude);
  record Locations(City[]? Results);
  record Current(string Time,[property:JsonPropertyName("temperature_2m")]double Temperature,[property:JsonPropertyName("weather_code")]int Code,[property:JsonPropertyName("is_day")]int IsDay,[property:JsonPropertyName("wind_speed_10m")]double Wind,[property:JsonPropertyName("wind_direction_10m")]int Direction);
  record Hourly(string[] Time,[property:JsonPropertyName("temperature_2m")]double?[] Temperature,[property:JsonPropertyName("weather_code")]int?[] Code,[property:JsonPropertyName("is_day")]int?[] IsDay);
  record Forecast(Current Current,Hourly Hourly);
}
