/*
 * Builds and drives the contact-directory window. ShowDirectory sizes the window, opens a
 * cancellation session tied to the window's lifetime and loads the saved roster and alert
 * settings. It then assembles the search row, the contact list with its right-hand tool rail, the
 * section header, the add and open buttons, the status footer and the account strip. Last, it
 * resets the roster state and starts the network. AccountStrip builds the header with the avatar,
 * the nickname, site shortcuts and the inbox link. PaintRoster refreshes rows that are already
 * shown.
 */
using System;
using System.Linq;
using System.Text.Json;

using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Layout;
using Avalonia.Automation;
using Avalonia.Input;
using Avalonia.Threading;
using System.Runtime.InteropServices;
using Avalonia.Platform;
using Avalonia.VisualTree;
using Avalonia.Media.Imaging;
using LostikPreview;

namespace BelvaRen;

internal sealed partial class DirectoryWindow : Window {
        void ShowDirectory() {
                // Manual sizing with MinWidth equal to the starting width means the window can
                // grow but never shrink below 197 px; its height can drop from 570 to 350.
                SizeToContent = SizeToContent.Manual; MinWidth = Width = 197; Height = 570; MinHeight = 350;
		// Because the source is linked, cancelling lifetime also cancels session, while session
		// can still be cancelled on its own without ending the window.
		session = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
		LoadRosterPreferences();
		LoadContactAlerts();
                status = Ui.PixelText("Подключение…", 11, false, Ui.Muted);
		status.MaxLines = 2; status.TextWrapping = TextWrapping.Wrap;
		status.PropertyChanged += (sender, args) => {
			if (args.Property == TextBlock.TextProperty && sender is TextBlock text) text.IsVisible = !string.IsNullOrEmpty(text.Text);
		};
		connection = Ui.PixelText("Нет статуса", 11, false, Ui.Muted);
		connection.TextTrimming = TextTrimming.CharacterEllipsis;
                list = new ListBox { Background = Ui.Paper, BorderThickness = new Thickness(0), Padding = new Thickness(0) };
		ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
		// These resource keys override the theme accent brushes only inside the list's scope, so
		// the rest of the window keeps the normal theme.
		list.Resources["ThemeAccentBrush4"]=Ui.Brush("#e9def1");list.Resources["ThemeAccentBrush3"]=Ui.Brush("#e1d1ec");
		list.Resources["ThemeAccentBrush2"]=Ui.Brush("#d1c0e2");
		AutomationProperties.SetName(list,"Список диалогов и людей");
		list.DoubleTapped += async (_, _) => await OpenSelection();
		// Tunnel routing lets this handler see Enter and Space before the ListBox does. On a group
		// header either key toggles the group. Elsewhere only Enter opens the selection, and Space
		// falls through to the list.
		list.AddHandler(InputElement.KeyDownEvent, async (_, e) => {
			if(list.SelectedItem is ContactGroupHeader header&&(e.Key==Key.Enter||e.Key==Key.Space)){
				e.Handled=true;
				ToggleContactGroup(header);
			}
			else if(e.Key==Key.Enter){ e.Handled=true; await OpenSelection(); }
		},RoutingStrategies.Tunnel);
		list.ContextRequested+=(_,args)=>{
			// Walks up from the clicked visual to its ListBoxItem. When no item is under the
			// source, as with a keyboard-invoked menu, it falls back to the selected item.
			var source=(args.Source as Control)?.GetSelfAndVisualAncestors().OfType<ListBoxItem>().FirstOrDefault()??list.SelectedItem as ListBoxItem;
			// Rows whose Tag is not an Entry, such as group headers, get no menu, and neither does
			// any row in the Blocked view.
			if(source?.Tag is not Entry person||view==View.Blocked) return;
			// Selecting the row first keeps the highlight on the same person the action menu
			// targets.
			list.SelectedItem=source;args.Handled=true;ShowContactActions(list,person);
		};
                filter = Ui.Input("Поиск контактов"); Ui.AlignText(filter);
                filter.FontFamily = Ui.Font; filter.FontSize = 11; filter.MinHeight = 18; filter.Padding = new Thickness(21, 1, 4, 1);
		filter.PlaceholderForeground = Ui.Muted;filter.BorderBrush = Ui.Brush("#c5b7d2");
		filter.CornerRadius = new CornerRadius(3);
		// Enter runs a search. Escape returns to the Contacts view, but only from another view, so
		// in Contacts it is left unhandled.
		filter.KeyDown += async (_, e) => {
			if (e.Key == Key.Enter) { e.Handled = true; await FindPeople(); }
			else if (e.Key == Key.Escape && view != View.Contacts) { e.Handled=true; await OpenContacts(); }
		};
		Button find = RosterIcons.Search(()=>FindPeople());find.HorizontalAlignment=HorizontalAlignment.Left;find.VerticalAlignment=VerticalAlignment.Center;
                open = DeskChrome.Key("Разблокировать…"); open.IsEnabled = open.IsVisible = false;
		open.Click += async (_, _) => await OpenSelection();
                list.SelectionChanged += (_, _) => { open.IsEnabled = list.SelectedItem is ListBoxItem item && item.Tag is Entry; UpdateRosterActions(); };
                more = DeskChrome.Key("Ещё"); more.IsVisible = false;
		more.MinHeight=18;more.FontSize=10;more.Padding=new Thickness(4,1);
		more.Click += async (_, _) => await LoadList(true, false);
		add = DeskChrome.Key("Добавить контакт…"); add.Content = Ui.Row(RosterIcons.Picture("add-contact", 16), Ui.PixelText("Добавить контакт…", 11, false, null)); AutomationProperties.SetName(add, "Добавить контакт…"); add.Click += (_,_) => AddContact();
		add.Background=DeskChrome.Enamel("#ffffff","#f5f0f8","#ded5e9");add.BorderBrush=Ui.Brush("#b7a9c5");
		add.HorizontalAlignment = open.HorizontalAlignment = HorizontalAlignment.Stretch;
		add.HorizontalContentAlignment = HorizontalAlignment.Left;add.Padding = new Thickness(3, 1);
		Button settings = RosterIcons.Menu(ShowDirectoryMenu);settings.Margin = new Thickness(2, 0, 0, 0);
		Grid searchRow = new Grid { Margin = new Thickness(0, 0, 0, 2) };
		// searchHost is just a second name for searchRow. The find icon sits left-aligned over the
		// filter's 21 px left padding.
		searchRow.Children.Add(filter);searchRow.Children.Add(find);Grid searchHost=searchRow;
		// Column 0 holds the list in row 1 and the section header in row 0. Column 1 is the 24 px
		// rail, which spans both rows.
		Grid body = new Grid {
			ColumnDefinitions = new ColumnDefinitions("*,24"),
			RowDefinitions = new RowDefinitions("Auto,*"), ColumnSpacing = 2
		};Ui.Add(body, list, 1, 0);
		speaker = RosterIcons.RailSwitch("rail-sound","Выключить звуки сообщений","Включить звуки сообщений",Options.MessageSounds,SetMessageSounds);
		avatarToggle = RosterIcons.RailSwitch("rail-avatars","Скрыть аватары","Показать аватары",showAvatars,SetAvatars);
		StackPanel tools = new StackPanel();
		tools.Children.Add(RosterIcons.Tool("Уведомления Lostik","rail-alerts",()=>OpenSite("/notifications")));
		tools.Children.Add(avatarToggle);
		tools.Children.Add(speaker);
		tools.Children.Add(RosterIcons.Tool("Настройки цвета","rail-colors",()=>new ColorSettings(theme).ShowDialog(this)));
		tools.Children.Add(RosterIcons.Tool("Меню списка контактов","rail-settings",b=>ShowRosterMenu(b)));
		Border actionRail = new Border {
			Width=24,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Top,
			Margin=new Thickness(0,0,-6,0),ClipToBounds=true,
			CornerRadius=new CornerRadius(4,4,5,5),
			Background = DeskChrome.Enamel("#fbf8ff","#eee7f8","#d6cae5")
		};Border railBody=actionRail;
		// The frame is drawn above the tools with hit-testing off, so clicks pass through to the
		// tool buttons. It reuses the rail's corner radius so the outline matches.
		Border railFrame=new Border{BorderBrush=Ui.Brush("#b4a4cb"),BorderThickness=new Thickness(1),
			CornerRadius=railBody.CornerRadius,IsHitTestVisible=false};
		actionRail.Child=new Grid{Children={tools,railFrame}};
		Grid.SetRowSpan(actionRail,2);Ui.Add(body,actionRail,0,1);
		sectionName=Ui.PixelText("",11,true,Ui.Link);sectionDisclosure=Ui.PixelText("▾",11,true,Ui.Link);
		Button section=Ui.Button("",null);
		section.Content = Ui.Row(sectionDisclosure, sectionName);AutomationProperties.SetName(section,"Свернуть или развернуть список");
		section.HorizontalContentAlignment = HorizontalAlignment.Left;section.HorizontalAlignment=HorizontalAlignment.Stretch;
		section.MinHeight = 18; section.Padding = new Thickness(1, 1); section.Background=Brushes.Transparent;section.BorderThickness=new Thickness(0);
		DeskChrome.ButtonSurface(section, true);
		// Only the list is collapsed. The disclosure glyph is rewritten from list.IsVisible so the
		// two cannot drift apart.
		section.Click += (_, _) => { list.IsVisible = !list.IsVisible; sectionDisclosure.Text = list.IsVisible ? "▾" : "▸"; };
		// The section header row starts hidden, so the list alone fills the body until other code
		// shows it.
		sectionRow=new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 2,IsVisible=false };
		Ui.Add(sectionRow,section,0,0);Ui.Add(sectionRow,more,0,1);Ui.Add(body,sectionRow,0,0);
		status.IsVisible=false;
		// Rows are search, body (which takes the remaining height), status and the option row. add
		// and open share one cell and overlap.
		Grid column = new Grid {
			RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"), RowSpacing = 3, Margin=new Thickness(3)
		};Ui.Add(column,searchHost,0,0);Ui.Add(column,body,1,0);
		Ui.Add(column,status,2,0);Grid optionRow=new Grid();optionRow.Children.Add(add);optionRow.Children.Add(open);
		Ui.Add(column,optionRow,3,0);
		rosterActions=CreateRosterActions();Border nest=Ui.Well(column,null,0);
		nest.CornerRadius=new CornerRadius(6);nest.BorderBrush=Ui.Brush("#d6cae3");
		Border enamel=Ui.Well(nest,Ui.Brush("#e9dff0"),1);enamel.CornerRadius=new CornerRadius(7);
		enamel.BorderBrush=Ui.Brush("#a99ab0");
		Grid footerGrid=new Grid { ColumnDefinitions=new ColumnDefinitions("Auto,*"), ColumnSpacing=2 };
		Ui.Add(footerGrid,settings,0,0);
		connectionIcon=LostikPreview.LostikIcons.Picture(LostikPreview.BrandIcon.Ok);
		connectionIcon.HorizontalAlignment=HorizontalAlignment.Left;connectionIcon.VerticalAlignment=VerticalAlignment.Top;
		connectionIcon.Margin=new Thickness(4,3,0,0);
		connection.VerticalAlignment=VerticalAlignment.Center;connection.TextAlignment=TextAlignment.Center;
		connection.Margin=new Thickness(24,0,21,0);
		Image groupOpen=RosterIcons.Picture("contact-group-expanded",16);
		groupOpen.HorizontalAlignment=HorizontalAlignment.Right;groupOpen.Margin=new Thickness(0,0,4,0);
		groupOpen.IsHitTestVisible=false;
		Grid footerInset=new Grid {
			Children = { connection,connectionIcon,groupOpen }
		};
		Border connectionWell=Ui.Well(footerInset,DeskChrome.Enamel("#fdfaff","#f5effa","#dcd0e9"),0);
		connectionWell.BorderBrush=Ui.Brush("#b7a8c8");
		connectionWell.CornerRadius=new CornerRadius(4);connectionWell.Height=23;
		connectionWell.Margin=new Thickness(0,0,3,0);connectionWell.VerticalAlignment=VerticalAlignment.Top;
		Button connectionButton=new Button {
			Content = connectionWell, Padding=new Thickness(0), BorderThickness=new Thickness(0),
			MinHeight = 0, Height=23, HorizontalAlignment=HorizontalAlignment.Stretch,
			VerticalContentAlignment = VerticalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Stretch,
			Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand)
		};DeskChrome.ButtonSurface(connectionButton, true);
		AutomationProperties.SetName(connectionButton,"Сменить статус");
		connectionWell.IsHitTestVisible=false;
		// The status menu is built over connectionButton and shares its cell in footerHost.
		// CanChooseStatus is passed in, and each chosen value is forwarded to ChooseStatus.
		var statusMenu=StatusMenu.Create(connectionButton,CanChooseStatus,choice=>ChooseStatus(choice));
		Grid footerHost=new Grid();Ui.Add(footerGrid,footerHost,0,1);
		footerHost.Children.Add(connectionButton);footerHost.Children.Add(statusMenu);
		Grid sessionPanel = new Grid { RowDefinitions=new RowDefinitions("*,Auto") };
		sessionPanel.Margin=new Thickness(4,1,4,10);
		Ui.Add(sessionPanel,enamel,0,0);
		StackPanel sessionActions=new StackPanel{Spacing=5};
		sessionActions.Children.Add(rosterActions);sessionActions.Children.Add(footerGrid);
		Ui.Add(sessionPanel,sessionActions,1,0);
		// Two rows: the account strip takes its own height and the session panel fills the rest.
		Grid window = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
		Border accountStrip=AccountStrip(me);
		Ui.Add(window, accountStrip, 0,0);
		Ui.Add(window, sessionPanel, 1,0);
		// The same "@handle" string is used both in the title and in the frame caption.
		string sessionName = "@" + me.Handle; Title = "BelvaRen · " + sessionName;
		Content = DeskChrome.Frame(this, window, sessionName, true, true);
                // Sets the view and empties the three collections before PaintContactGroups draws
                // them. rosterDirty, cursor and search are reset afterwards. StartNetwork runs
                // only after every control and field above is assigned.
                view = View.Contacts; UpdateRosterActions(); friends = new(); temporary = new(); recent = new();
		PaintContactGroups();	rosterDirty=false; cursor = search = "";
		StartNetwork();
        }
	/// <summary>
	/// Lays out a 48 px avatar column beside three fixed rows of 15, 18 and 14 px: nickname, site
	/// tool icons and the inbox link. It also assigns the inboxText field as a side effect.
	/// </summary>
	Border AccountStrip(Account person) {
		TextBlock name=Ui.PixelText(person.Nickname,11,true);
		name.VerticalAlignment=VerticalAlignment.Center;name.TextTrimming=TextTrimming.CharacterEllipsis;
		inboxText=Ui.PixelText("Диалоги",11,false);
		inboxText.TextTrimming=TextTrimming.CharacterEllipsis;
		inboxText.TextDecorations=TextDecorations.Underline;
		inboxText.VerticalAlignment=VerticalAlignment.Center;
		Grid inboxRow=new Grid { ColumnDefinitions=new ColumnDefinitions("14,*"), ColumnSpacing=2 };
		Ui.Add(inboxRow,RosterIcons.Picture("inbox",14),0,0);Ui.Add(inboxRow,inboxText,0,1);
		Button inbox=Ui.Button("",null);inbox.Content=inboxRow;
		inbox.MinHeight=inbox.Height=14;inbox.Padding=new Thickness(0);inbox.Margin=new Thickness(2,0,0,0);
		inbox.Background=Brushes.Transparent;inbox.BorderThickness=new Thickness(0);
		DeskChrome.ButtonSurface(inbox,true);inbox.HorizontalContentAlignment=HorizontalAlignment.Stretch;
		inbox.HorizontalAlignment=HorizontalAlignment.Stretch;
		AutomationProperties.SetName(inbox,"Открыть диалоги");
		inbox.Click+=async (_,_)=>await OpenRecentChats();
		// The profile tool opens only the path part of the API's profile link. The photos tool
		// escapes the handle before placing it in the query string.
		StackPanel tools=Ui.Row(
			RosterIcons.Tool("Моя страница","account",()=>OpenSite(api.ProfileLink(person.Handle).AbsolutePath),false),
			RosterIcons.Tool("Редактировать профиль","edit-profile",()=>OpenSite("/settings/profile"),false),
			RosterIcons.Tool("Мои фотографии","photos",()=>OpenSite("/photos?owner="+Uri.EscapeDataString(person.Handle)),false));
		tools.Spacing=5;tools.Margin=new Thickness(1,0,0,0);
		Grid details=new Grid { RowDefinitions=new RowDefinitions("15,18,14") };
		details.VerticalAlignment=VerticalAlignment.Top;
		Ui.Add(details,name,0,0);Ui.Add(details,tools,1,0);Ui.Add(details,inbox,2,0);
		Grid row=new Grid { ColumnDefinitions=new ColumnDefinitions("48,*"), ColumnSpacing=2 };
		Ui.Add(row,Avatar(person,48,"","birthday-avatar-45"),0,0);
		Ui.Add(row,details,0,1);
		return new Border {Child=row,Padding=new Thickness(6,3,6,5),
			Background=DeskChrome.Enamel("#e6dcef","#eee7f5","#e9def1")};
	}
	// Repaint from live Entry objects without rearranging a roster that
	// the reader is already using.
	void PaintRoster() {
		// Does nothing if the list has not been built yet, for example before ShowDirectory has
		// run.
		if(list==null)return;
		// The Contacts view is rebuilt as a whole through its groups. Every other view keeps its
		// items and order, and only the content of rows tagged with an Entry is replaced.
		if(view==View.Contacts){PaintContactGroups();return;}
		foreach(var item in list.Items.OfType<ListBoxItem>())
			if(item.Tag is Entry person) item.Content = MakeRow(person);
	}
}
