/*
 * Builds a settings window for a DesktopOptions value. Each option becomes a checkbox preset from
 * its current value, and the checkboxes are grouped into sections on four tabs. Save builds a new
 * options record from the checkbox states and passes it to the save callback. Sound previews, the
 * notification test and the birthdays dialog all go through callbacks supplied by the caller, so
 * the window keeps no state of its own beyond its controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace BelvaRen;

sealed class DesktopSettings:Window
{
 /// <summary>
 /// Passing null for birthdays hides its button. If birthdays is given, it receives this window.
 /// The save callback may throw, and that case is handled by the Save button.
 /// </summary>
 public DesktopSettings(DesktopOptions options,Action<DesktopOptions> save,Action<bool> preview,Action<DesktopSound> play,bool buzzAvailable,Action<Window>? birthdays=null)
 {
  var alerts=Check("Сообщения",options.Alerts);
  var files=Check("Файлы и изображения",options.AttachmentAlerts);
  var text=Check("Показывать текст в уведомлении",options.AlertText);
  var online=Check("Контакт появился в сети",options.OnlineAlerts);
  var changes=Check("Изменился статус контакта",options.StatusAlerts);
  var buzz=Check("Будильник",options.BuzzAlerts);
  var blink=Check("Мигать значком в трее до прочтения",options.BlinkTray);
  var flash=Check("Мигать кнопкой окна до возврата фокуса",options.FlashTaskbar);
  // Taskbar flashing can only be changed on Windows. On other systems the box is disabled but
  // keeps its loaded value, and that value is still written back on save.
  flash.IsEnabled=OperatingSystem.IsWindows();
  var shake=Check("Встряхивать окно по будильнику",options.BuzzShake);
  // These rows are hidden, not removed. When buzzAvailable is false, BuzzAlerts and BuzzShake are
  // saved with their loaded values unchanged.
  buzz.IsVisible=shake.IsVisible=buzzAvailable;
  var sounds=Check("Включить звуки",options.MessageSounds);
  var incoming=Check("Входящее сообщение",options.IncomingSounds);
  var outgoing=Check("Отправка сообщения",options.OutgoingSounds);
  var ring=Check("Будильник",options.BuzzSounds);
  var incomingSound=SoundRow(incoming,()=>play(DesktopSound.Incoming));
  var outgoingSound=SoundRow(outgoing,()=>play(DesktopSound.Outgoing));
  var buzzSound=SoundRow(ring,()=>play(DesktopSound.Buzz));
  buzzSound.IsVisible=buzzAvailable;
  // A sound row is enabled only while the master sound box is checked. The boxes for single events
  // keep their own state, so checking sounds again brings back the earlier choices.
  void SetSoundState(){incomingSound.IsEnabled=outgoingSound.IsEnabled=buzzSound.IsEnabled=sounds.IsChecked==true;}
  // The direct call after subscribing applies the rule to the loaded values before the user
  // changes anything.
  sounds.IsCheckedChanged+=(_,_)=>SetSoundState();SetSoundState();
  var enter=Check("Отправлять сообщение по Enter",options.EnterSends);
  var typing=Check("Сообщать собеседнику о наборе",options.TypingSignals);
  var previews=Check("Показывать последние сообщения в списке",options.ListPreviews);
  var test=RosterIcons.DialogAction("Проверить уведомление",158);
  // The preview uses the current, unsaved state of the text checkbox, not options.AlertText.
  test.Click+=(_,_)=>preview(text.IsChecked==true);
  test.HorizontalAlignment=HorizontalAlignment.Left;
  var birthdayButton=RosterIcons.DialogAction("Дни рождения…",126);
  birthdayButton.IsVisible=birthdays is not null;
  birthdayButton.HorizontalAlignment=HorizontalAlignment.Left;
  birthdayButton.Click+=(_,_)=>birthdays?.Invoke(this);
  var tabs=new TabControl {Padding=new(0)};
  tabs.Items.Add(Page("Уведомления",
   Section("Всплывающие уведомления",alerts,files,online,changes,buzz,text,test,birthdayButton),
   Section("Окно и трей",blink,flash,shake)));
  tabs.Items.Add(Page("Звуки",Section("События",sounds,incomingSound,outgoingSound,buzzSound)));
  tabs.Items.Add(Page("Сообщения",Section("Набор сообщения",typing,enter,Note("Если отправка по Enter отключена, используйте Ctrl+Enter."))));
  tabs.Items.Add(Page("Контакты",Section("Список диалогов и контактов",previews)));
  var status=Ui.Text("",11,color:Ui.Link);
  // The with-expression copies options, so any fields not listed here pass through unchanged. The
  // window closes only if save returns normally. If save throws, the text from Ui.Error is shown
  // in the status line and the window stays open for another try.
  var saveButton=RosterIcons.DialogAction("Сохранить",91);saveButton.IsDefault=true;saveButton.Click+=(_,_)=>{
   try{
    save(options with
    {
     Alerts=alerts.IsChecked==true,AlertText=text.IsChecked==true,
     AttachmentAlerts=files.IsChecked==true,OnlineAlerts=online.IsChecked==true,
     StatusAlerts=changes.IsChecked==true,BuzzAlerts=buzz.IsChecked==true,
     EnterSends=enter.IsChecked==true,TypingSignals=typing.IsChecked==true,
     ListPreviews=previews.IsChecked==true,MessageSounds=sounds.IsChecked==true,
     IncomingSounds=incoming.IsChecked==true,OutgoingSounds=outgoing.IsChecked==true,
     BuzzSounds=ring.IsChecked==true,BuzzShake=shake.IsChecked==true,
     BlinkTray=blink.IsChecked==true,FlashTaskbar=flash.IsChecked==true
    });
    Close();
   }catch(Exception error){status.Text=Ui.Error(error);}
  };
  // IsCancel makes the Escape key trigger this button, which closes the window without saving.
  var cancel=RosterIcons.DialogAction("Отмена",77);cancel.IsCancel=true;cancel.Click+=(_,_)=>Close();
  var buttons=new Grid {ColumnDefinitions=new("*,Auto"),ColumnSpacing=8};
  Ui.Add(buttons,status,0,0);Ui.Add(buttons,DeskChrome.Actions(saveButton,cancel),0,1);
  var root=new Grid {RowDefinitions=new("*,Auto"),RowSpacing=8,Margin=new(9)};
  Ui.Add(root,tabs);Ui.Add(root,buttons,1);
  DeskChrome.ApplyDialog(this,"Настройки программы",430,430,root);
 }

 static CheckBox Check(string content,bool value)=>DeskChrome.Check(content,value);
 /// <summary>
 /// The Listen button plays the sound whether or not its checkbox is ticked. The whole row is
 /// enabled or disabled by SetSoundState.
 /// </summary>
 static Grid SoundRow(CheckBox option,Action play)
 {
  var grid=new Grid {ColumnDefinitions=new("*,Auto"),ColumnSpacing=12};
  var listen=RosterIcons.DialogAction("Прослушать",90);listen.Click+=(_,_)=>play();
  Ui.Add(grid,option);Ui.Add(grid,listen,0,1);return grid;
 }
 static TextBlock Note(string content)
 {
  var note=Ui.Text(content,11,color:Ui.Muted);
  note.TextWrapping=Avalonia.Media.TextWrapping.Wrap;
  return note;
 }
 /// <summary>
 /// Shows the heading above the controls, in the order they are given, inside a tinted well.
 /// </summary>
 static Border Section(string heading,params Control[] controls)
 {
  var panel=new StackPanel {Spacing=3};
  panel.Children.Add(Ui.PixelText(heading,12,true,Ui.Link));
  foreach(var control in controls)panel.Children.Add(control);
  return Ui.Well(panel,Ui.Brush("#fcf9fd"),7);
 }
 /// <summary>
 /// The section stack sits in a scroll viewer that scrolls only vertically. Because horizontal
 /// scrolling is disabled, long labels and the wrapping note are held to the tab's width.
 /// </summary>
 static TabItem Page(string tab,params Control[] sections)
 {
  var panel=new StackPanel {Spacing=6,Margin=new(5,6)};
  panel.Children.AddRange(sections);
  return new()
  {
   Header=Ui.PixelText(tab,11,true,Ui.Link),
   MinHeight=22,
   Padding=new(8,3),
   Background=DeskChrome.Enamel("#fefbff","#f1e9f7","#d9cae7"),
   Content=new ScrollViewer
   {
    Content=panel,
    HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
    VerticalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
   }
  };
 }
}
