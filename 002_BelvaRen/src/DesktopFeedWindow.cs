/*
 * Builds one dialog window that runs in two modes: a paged news reader and an update prompt. The
 * private constructor lays out a scrolling body (heading, date, plain text, rich body), a hidden
 * status area with a progress bar, and a right-aligned row of buttons. The two factory methods
 * fill these in and attach handlers that share local state through closures. Each window owns a
 * cancellation source that is linked to the caller's token and cancelled on close, and the
 * handlers check that token after each await before they touch the UI. IsDeferred reads back the
 * postponement that the update dialog writes.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BelvaRen;

sealed class DesktopFeedWindow:Window
{
  /// <summary>
  /// Every async handler takes this source's token before awaiting, so closing the window or
  /// cancelling the caller's token stops its work.
  /// </summary>
  readonly CancellationTokenSource lifetime;
  readonly TextBlock heading,text,published;
  readonly StackPanel rich;
  readonly ScrollViewer viewport;
  readonly StackPanel statusArea;
  readonly TextBlock status;
  readonly TransferProgress progressBar;
  readonly StackPanel actions;

  /// <summary>
  /// Private: windows come only from News and Update, which fill in the fields and buttons.
  /// </summary>
  DesktopFeedWindow(string title,string icon,CancellationToken token)
  {
    heading=Ui.PixelText("",19,true,Ui.Link);
    text=Ui.PixelText("",12);
    published=Ui.PixelText("",11,false,Ui.Muted);
    rich=new StackPanel{Spacing=9};
    viewport=new ScrollViewer();
    statusArea=new StackPanel{Spacing=4};
    status=Ui.PixelText("",11);
    progressBar=new TransferProgress{Height=13};
    actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Spacing=5};
    lifetime=CancellationTokenSource.CreateLinkedTokenSource(token);

    heading.TextWrapping=TextWrapping.Wrap;
    text.TextWrapping=TextWrapping.Wrap;
    // The date line and rich body stay hidden until a news item is shown; until then the plain
    // text block carries loading, empty or error messages.
    published.IsVisible=rich.IsVisible=false;
    viewport.Content=new StackPanel
    {
      Margin=new Thickness(16,12),
      Spacing=10,
      Children=
      {
        heading,
        published,
        text,
        rich
      }
    };

    // Row 0 takes the remaining height for the scrolling body, and the status and button rows size
    // to their content.
    var grid=new Grid
    {
      RowDefinitions=new RowDefinitions("*,Auto,Auto"),
      Margin=new Thickness(6),
      RowSpacing=6
    };
    Ui.Add(grid,Ui.Well(viewport),0,0);
    statusArea.Children.Add(status);
    statusArea.Children.Add(progressBar);
    statusArea.IsVisible=false;
    Ui.Add(grid,statusArea,1,0);
    Ui.Add(grid,actions,2,0);
    DeskChrome.ApplyDialog(this,title,547,365,grid,DeskMenu.Icon(icon,16));
    // Cancelling before disposing lets awaiting handlers see IsCancellationRequested and return
    // without updating a closed window.
    Closed+=(_,_)=>
    {
      lifetime.Cancel();
      lifetime.Dispose();
    };
  }

  /// <summary>
  /// items keeps the loaded entries in order, seen drops repeats by Id (ordinal), cursor holds the
  /// next page token with empty meaning no further pages, index is the shown entry, and loading
  /// blocks a second page fetch while one runs.
  /// </summary>
  public static DesktopFeedWindow News(TormebexApi api,Action openSite,CancellationToken token)
  {
    var window=new DesktopFeedWindow("Новости Lostik",
      "history",token);
    window.heading.Text="Новости Lostik";
    window.text.Text="Загрузка…";
    var more=RosterIcons.DialogAction("Подробнее",120);
    more.IsVisible=false;
    var newer=RosterIcons.DialogAction("Новее",84);
    var older=RosterIcons.DialogAction("Раньше",84);
    newer.IsVisible=older.IsVisible=false;
    var close=RosterIcons.DialogAction("Закрыть",110);
    more.Click+=(_,_)=>openSite();
    close.Click+=(_,_)=>window.Close();
    window.actions.Children.Add(more);
    window.actions.Children.Add(newer);
    window.actions.Children.Add(older);
    window.actions.Children.Add(close);
    var items=new List<DesktopNewsItem>();
    var seen=new HashSet<string>(StringComparer.Ordinal);
    var cursor="";
    var index=0;
    var loading=false;

    // Needs a non-empty items list and an index in range. It swaps the plain text for the rendered
    // body; a link whose launch returns false or throws one of the listed errors shows a message,
    // but only while the window is still visible.
    void show()
    {
      var item=items[index];
      window.heading.Text=item.Title;
      window.published.Text=item.PublishedAt.ToLocalTime().ToString("d MMMM yyyy, HH:mm",
        System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
      window.rich.Children.Clear();
      window.published.IsVisible=window.rich.IsVisible=true;
      window.text.IsVisible=false;
      NewsMarkup.Render(window.rich,item.Body,api.Origin,async uri=>
      {
        try
        {
          if(await window.Launcher.LaunchUriAsync(uri))return;
        }
        catch(Exception ex) when(ex is System.ComponentModel.Win32Exception or
          IOException or InvalidOperationException)
        {
          // Показываем штатную дорожку ниже.
        }
        if(!window.IsVisible)return;
        window.text.Text="Не удалось открыть ссылку.";
        window.text.IsVisible=true;
      });
      // Each entry starts scrolled to the top.
      window.viewport.Offset=new Vector();
      // Paging buttons appear only when there is something to page to. With one item and an empty
      // cursor both stay hidden; with one item and a cursor both show, with Newer disabled and
      // Older enabled.
      newer.IsVisible=older.IsVisible=items.Count>1||cursor.Length>0;
      newer.IsEnabled=index>0;
      older.IsEnabled=index+1<items.Count||cursor.Length>0;
    }

    // If the server hands back the cursor it was given, the cursor is cleared so Older stops
    // fetching the same page: before "abc" and NextCursor "abc" leave cursor as "".
    async Task load(CancellationToken stop)
    {
      var before=cursor;
      var page=await api.News(before,stop);
      foreach(var item in page.Items)if(seen.Add(item.Id))items.Add(item);
      cursor=page.NextCursor!=before?page.NextCursor:"";
    }

    newer.Click+=(_,_)=>
    {
      if(loading||index==0)return;
      index--;
      show();
    };
    // Older first moves through entries already loaded and fetches a page only at the last one
    // while a cursor remains. The index advances only if the page added unseen items; a page of
    // repeats just re-renders the same entry with updated button states.
    older.Click+=async(_,_)=>
    {
      if(loading)return;
      if(index+1<items.Count)
      {
        index++;
        show();
        return;
      }
      if(cursor.Length==0)return;
      loading=true;
      older.IsEnabled=false;
      var stop=window.lifetime.Token;
      try
      {
        await load(stop);
        // After cancellation the window is closing, so the UI is left alone.
        if(!stop.IsCancellationRequested)
        {
          if(index+1<items.Count)index++;
          show();
        }
      }
      catch(OperationCanceledException) when(stop.IsCancellationRequested)
      {
        return;
      }
      catch(ApiError ex)when(ex.Status==System.Net.HttpStatusCode.NotFound)
      {
        window.Close();
      }
      catch(Exception ex) when(ex is ApiError or IOException or
        System.Net.Http.HttpRequestException or OperationCanceledException or
        System.Text.Json.JsonException)
      {
        window.text.Text="Не удалось загрузить новости.";
        window.text.IsVisible=older.IsEnabled=true;
      }
      finally
      {
        loading=false;
      }
    };
    // The first page loads when the window opens. A 404 from the news call falls back to the
    // announcement: a non-blank one is shown as text and reveals the button that calls openSite.
    window.Opened+=async(_,_)=>
    {
      var stop=window.lifetime.Token;
      try
      {
        try
        {
          await load(stop);
        }
        catch(ApiError ex)when(ex.Status==System.Net.HttpStatusCode.NotFound)
        {
          var notice=await api.Announcement(stop);
          if(stop.IsCancellationRequested)return;
          more.IsVisible=!string.IsNullOrWhiteSpace(notice.Announcement);
          window.text.Text=more.IsVisible?notice.Announcement:"Новых объявлений нет.";
          return;
        }
        if(stop.IsCancellationRequested)return;
        if(items.Count>0)show();
        else window.text.Text="Новых объявлений нет.";
      }
      catch(OperationCanceledException) when(stop.IsCancellationRequested)
      {
      }
      catch(Exception ex) when(ex is ApiError or IOException or
        System.Net.Http.HttpRequestException or OperationCanceledException or
        System.Text.Json.JsonException)
      {
        window.text.Text="Не удалось загрузить новости.";
      }
    };
    return window;
  }

  /// <summary>
  /// Without a release it shows the installed version and turns Later into a close button.
  /// Otherwise the first click downloads the archive into an updates folder under the store folder,
  /// and the next click extracts it and passes the extracted path to restart. downloaded starts
  /// true when the archive already exists, which skips the download, and busy blocks overlapping
  /// clicks.
  /// </summary>
  public static DesktopFeedWindow Update(TormebexApi api,LocalStore store,DesktopRelease?release,Action<string> restart,CancellationToken token)
  {
    var window=new DesktopFeedWindow("Обновление BelvaRen",
      "file",token);
    var update=RosterIcons.DialogAction("Скачать",172);
    var later=RosterIcons.DialogAction("Позже ▾",105);
    window.actions.Children.Add(update);
    window.actions.Children.Add(later);
    if(release==null)
    {
      window.heading.Text="Обновлений нет";
      window.text.Text="Установлена версия "+DesktopUpdate.VersionText+".";
      update.IsEnabled=false;
      SetLabel(later,"Закрыть");
      later.Click+=(_,_)=>window.Close();
      return window;
    }

    window.heading.Text="Доступна версия "+release.Version;
    window.text.Text=release.Notes??"";
    var folder=Path.Combine(store.Folder,"updates");
    var cached=DesktopUpdate.ArchivePath(release,folder);
    var downloaded=File.Exists(cached);
    var busy=false;

    // Puts the dialog into its ready-to-extract state; used both for an archive found at open and
    // after a finished download.
    void finish()
    {
      window.statusArea.IsVisible=true;
      window.progressBar.IsVisible=false;
      window.status.Text="Архив скачан. Lostik перезапустится после распаковки.";
      SetLabel(update,"Распаковать и запустить");
    }

    if(downloaded)finish();
    // Either menu choice stores a time for this release and closes the window.
    later.Click+=(_,_)=>DeskMenu.Show(later,[
      DeskMenu.Item("Через час",null,()=>defer(DateTimeOffset.Now.AddHours(1))),
      DeskMenu.Item("Завтра",null,()=>
      {
        // Tomorrow means 09:00 local time on the next calendar day; the unspecified-kind date
        // takes the local offset.
        var date=DateTime.Today.AddDays(1);
        defer(new DateTimeOffset(date.AddHours(9)));
      })]);
    void defer(DateTimeOffset at)
    {
      // Keyed by version and stored as a UTC round-trip string, so IsDeferred parses it exactly
      // and a newer version is not held back.
      store.WritePreference("update-later-"+release.Version,at.ToUniversalTime().ToString("O"));
      window.Close();
    }

    update.Click+=async(_,_)=>
    {
      if(downloaded)
      {
        if(busy)return;
        busy=true;
        update.IsEnabled=later.IsEnabled=false;
        window.statusArea.IsVisible=true;
        window.progressBar.IsVisible=false;
        window.status.Text="Распаковываю…";
        var stopping=window.lifetime.Token;
        try
        {
          var path=await DesktopUpdate.Extract(release,cached,stopping);
          if(stopping.IsCancellationRequested)
          {
            busy=false;
            update.IsEnabled=later.IsEnabled=true;
            return;
          }
          window.status.Text="Запуск…";
          restart(path);
        }
        catch(OperationCanceledException) when(stopping.IsCancellationRequested)
        {
        }
        catch(Exception ex) when(ex is IOException or System.Text.Json.JsonException or
          InvalidOperationException or UnauthorizedAccessException)
        {
          window.statusArea.IsVisible=true;
          window.progressBar.IsVisible=false;
          window.status.Text="Не удалось подготовить обновление. Повторите загрузку.";
          File.Delete(cached);
          downloaded=busy=false;
          update.IsEnabled=later.IsEnabled=true;
          SetLabel(update,"Скачать");
        }
        return;
      }
      if(busy)return;
      busy=true;
      update.IsEnabled=later.IsEnabled=false;
      window.statusArea.IsVisible=window.progressBar.IsVisible=true;
      window.status.Text="Загрузка 0%.";
      var stop=window.lifetime.Token;
      // Late reports after a finish, failure or close are dropped so they cannot overwrite the
      // final message. A report of 45 sets the bar to 0.45 and the text to "Загрузка: 45%".
      var progress=new Progress<int>(percent=>
      {
        if(stop.IsCancellationRequested||!busy||downloaded)return;
        window.progressBar.Set(percent/100d);
        window.status.Text="Загрузка: "+percent+"%";
      });
      try
      {
        await api.DownloadRelease(release,folder,progress,stop);
        // Deleting the file stops File.Exists from treating it as a finished download the next
        // time the dialog opens.
        if(stop.IsCancellationRequested)
        {
          File.Delete(cached);
          return;
        }
        downloaded=true;
        busy=false;
        finish();
      }
      catch(OperationCanceledException) when(stop.IsCancellationRequested)
      {
      }
      catch(Exception ex) when(ex is ApiError or IOException or
        UnauthorizedAccessException or System.Net.Http.HttpRequestException or
        OperationCanceledException)
      {
        window.statusArea.IsVisible=true;
        window.progressBar.IsVisible=false;
        window.status.Text="Не удалось скачать обновление. Повторите ещё раз.";
        busy=false;
        update.IsEnabled=later.IsEnabled=true;
      }
    };
    return window;
  }

  /// <summary>
  /// The visible label changes only when the content is a Grid with exactly one TextBlock, since
  /// Single throws otherwise; the accessible name is set in every case.
  /// </summary>
  static void SetLabel(Button button,string text)
  {
    if(button.Content is Grid grid)grid.Children.OfType<TextBlock>().Single().Text=text;
    Avalonia.Automation.AutomationProperties.SetName(button,text);
  }

  /// <summary>
  /// True only when a stored time for this version parses and is still in the future; a missing or
  /// unparsable value counts as not deferred.
  /// </summary>
  public static bool IsDeferred(LocalStore store,DesktopRelease release)
  {
    return DateTimeOffset.TryParse(store.ReadPreference("update-later-"+release.Version),
      System.Globalization.CultureInfo.InvariantCulture,
      System.Globalization.DateTimeStyles.RoundtripKind,out var at)&&at>DateTimeOffset.UtcNow;
  }
}
