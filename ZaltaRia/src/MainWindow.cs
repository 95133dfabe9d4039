/*
 * Builds and runs the launcher's single borderless window. The constructor lays out every control
 * and loads saved player settings. The Shown handler then starts two jobs in parallel: one fetches
 * the link, notes and events content, and the other runs the game patch check. Check,
 * launcher-update and launch actions share the busy flag and the three footer buttons, so only one
 * of them runs at a time. UpdateStatus turns the patch engine's progress messages into a
 * percentage using the version range that CheckAsync records. LaunchAsync saves the chosen
 * settings and hands them to the game start.
 */
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Drawing.Drawing2D;


namespace ZaltaRia;

internal sealed class MainWindow : Form
{
 /// <summary>
 /// One shared client with an 8-second timeout serves the launcher-content, patch-notes and events
 /// requests, so a slow server cannot hang those panels for long.
 /// </summary>
 private static readonly HttpClient NotesClient=new(){Timeout=TimeSpan.FromSeconds(8)};
 private readonly Label installedValue,latestValue,status,progressCaption;
 private readonly RichTextBox notes,events;
 private readonly PatchProgress progress;
 private readonly Button launcherUpdate,update,play,websiteButton,discordButton,supportButton;
 /// <summary>
 /// Stays null when the constructor fails to build it, and that keeps update, play and the
 /// automatic check disabled.
 /// </summary>
 private readonly PatchEngine? engine;
 private Uri? websiteUri,discordUri,supportUri;
 /// <summary>
 /// CheckAsync sets the two versions before patching, and UpdateStatus reads them to turn version
 /// numbers into a percentage; busy blocks overlapping check, update and launch actions.
 /// </summary>
 private bool busy;private int initialVersion,targetVersion;
 // Game settings UI
 private readonly ComboBox fpsChoice=new(){DropDownStyle=ComboBoxStyle.DropDownList};
 private readonly ComboBox displayChoice=new(){DropDownStyle=ComboBoxStyle.DropDownList};
 private readonly NumericUpDown widthChoice=new(){Minimum=1024,Maximum=7680},heightChoice=new(){Minimum=768,Maximum=4320};
 private readonly CheckBox cursorChoice=new(){Text="Fix Conquer / Windows cursor flashing",AutoSize=true};
 /// <summary>
 /// While the left button is held, dragOffset stores the grab point in form coordinates so the
 /// borderless window can follow the cursor.
 /// </summary>
 private Point dragOffset;
 private bool dragging;

 public MainWindow()
 {
    Text="ValvaDor Classic — Launcher "+SelfUpdate.CurrentShortVersion;
    BackColor=Theme.Background;
    ForeColor=Theme.White;
    Font=Theme.Text(10.5f);
    FormBorderStyle=FormBorderStyle.None;
    MaximizeBox=false; MinimizeBox=true;
    StartPosition=FormStartPosition.CenterScreen;
    ClientSize=new Size(1060,850);
    // Setting the minimum and maximum to the same size fixes the window's size, so the hard-coded
    // pixel layout below always fits.
    MinimumSize=Size;
    MaximumSize=Size;
    AutoScaleMode=AutoScaleMode.Dpi;
    DoubleBuffered=true;
    // The rounded clip region depends on the window's size, so it is rebuilt whenever the size
    // changes.
    Resize+=(_,_)=>SetRoundedWindow();

    var hero=new HeroPanel{Left=0,Top=0,Width=1060,Height=145};
    Controls.Add(hero);
    var logo=new PictureBox{Left=24,Top=18,Width=108,Height=108,SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.Transparent,TabStop=false};
    logo.Image=LoadEmbeddedLogo();hero.Controls.Add(logo);
    var title=MakeLabel("VALVADOR CLASSIC",154,31,610,44,27f,Theme.White,FontStyle.Bold);
    var sub=MakeLabel("CLASSIC 5165   •   OFFICIAL GAME LAUNCHER",158,78,570,24,10f,Theme.Muted,FontStyle.Bold);
    var domain=MakeLabel("patch.valvador.example",158,104,420,21,9f,Theme.BlueBright);
    hero.Controls.Add(title);hero.Controls.Add(sub);hero.Controls.Add(domain);
    hero.Controls.Add(MakeLabel("LAUNCHER "+SelfUpdate.CurrentShortVersion,790,39,210,26,11f,Theme.BlueBright,FontStyle.Bold,ContentAlignment.MiddleRight));
    websiteButton=MakeHeaderLinkButton("WEBSITE",748,83,76);
    discordButton=MakeHeaderLinkButton("DISCORD",830,83,76);
    supportButton=MakeHeaderLinkButton("SUPPORT",912,83,76);
    // The link buttons stay off until LoadOnlineContentAsync finds a valid HTTPS address for each
    // one.
    websiteButton.Enabled=discordButton.Enabled=supportButton.Enabled=false;
    websiteButton.Click+=(_,_)=>OpenExternal(websiteUri);
    discordButton.Click+=(_,_)=>OpenExternal(discordUri);
    supportButton.Click+=(_,_)=>OpenExternal(supportUri);
    hero.Controls.Add(websiteButton);hero.Controls.Add(discordButton);hero.Controls.Add(supportButton);
    var minimize=MakeWindowButton("—",972,8);
    var close=MakeWindowButton("×",1012,8);
    minimize.Click+=(_,_)=>WindowState=FormWindowState.Minimized;
    close.Click+=(_,_)=>Close();
    hero.Controls.Add(minimize);hero.Controls.Add(close);
    // With no title bar, these header controls act as the drag handle, and each one needs the
    // handlers because mouse events do not bubble to the parent.
    foreach(Control draggable in new Control[]{hero,logo,title,sub,domain})
    {
        draggable.MouseDown+=DragMouseDown;
        draggable.MouseMove+=DragMouseMove;
        draggable.MouseUp+=DragMouseUp;
    }

    // Left large gaming status panel
    var left=new FramePanel{Left=24,Top=165,Width=610,Height=405};Controls.Add(left);
    left.Controls.Add(MakeLabel("GAME STATUS",22,15,360,28,14f,Theme.White,FontStyle.Bold));
    left.Controls.Add(MakeLabel("Launcher and client checks run independently.",22,43,550,22,9.5f,Theme.Muted));
    var installedPanel=new FramePanel{Left=22,Top=82,Width=265,Height=88,Radius=4};
    var latestPanel=new FramePanel{Left=301,Top=82,Width=265,Height=88,Radius=4};
    left.Controls.Add(installedPanel);left.Controls.Add(latestPanel);
    installedPanel.Controls.Add(MakeLabel("INSTALLED PATCH",14,10,235,19,8.5f,Theme.Muted,FontStyle.Bold));
    latestPanel.Controls.Add(MakeLabel("LATEST PATCH",14,10,235,19,8.5f,Theme.Muted,FontStyle.Bold));
    installedValue=MakeLabel("--",14,29,235,46,27f,Theme.White,FontStyle.Bold);
    latestValue=MakeLabel("--",14,29,235,46,27f,Theme.BlueBright,FontStyle.Bold);
    installedPanel.Controls.Add(installedValue);latestPanel.Controls.Add(latestValue);
    left.Controls.Add(MakeLabel("UPDATE PROGRESS",22,195,300,20,8.5f,Theme.Muted,FontStyle.Bold));
    progressCaption=MakeLabel("WAITING",414,195,152,20,8.5f,Theme.Muted,FontStyle.Bold,ContentAlignment.MiddleRight);
    left.Controls.Add(progressCaption);
    progress=new PatchProgress{Left=22,Top=222,Width=544,Height=16};
    left.Controls.Add(progress);
    status=MakeLabel("Checking for updates...",22,252,544,48,11f,Theme.White);
    status.AutoEllipsis=true;left.Controls.Add(status);
    left.Controls.Add(new Panel{Left=22,Top=318,Width=544,Height=1,BackColor=Theme.PanelEdge});
    left.Controls.Add(MakeLabel("FPS / cursor verification is checked against the approved client build on the patch server.",22,333,544,45,9f,Theme.Muted));

    // Right: notes and events
    var notesPanel=new FramePanel{Left=650,Top=165,Width=386,Height=195};Controls.Add(notesPanel);
    notesPanel.Controls.Add(MakeLabel("PATCH NOTES",18,13,330,25,13f,Theme.White,FontStyle.Bold));
    notesPanel.Controls.Add(new Panel{Left=18,Top=45,Width=350,Height=1,BackColor=Theme.PanelEdge});
    notes=new RichTextBox{Left=18,Top=56,Width=350,Height=121,BackColor=Theme.PanelBottom,ForeColor=Theme.White,Font=Theme.Text(9.5f),BorderStyle=BorderStyle.None,ReadOnly=true,DetectUrls=false,ScrollBars=RichTextBoxScrollBars.Vertical,TabStop=false};
    notes.Text="Loading patch notes...";
    notesPanel.Controls.Add(notes);

    var eventsPanel=new FramePanel{Left=650,Top=375,Width=386,Height=195};Controls.Add(eventsPanel);
    eventsPanel.Controls.Add(MakeLabel("EVENTS",18,13,330,25,13f,Theme.White,FontStyle.Bold));
    eventsPanel.Controls.Add(new Panel{Left=18,Top=45,Width=350,Height=1,BackColor=Theme.PanelEdge});
    events=new RichTextBox{Left=18,Top=56,Width=350,Height=121,BackColor=Theme.PanelBottom,ForeColor=Theme.White,Font=Theme.Text(9.5f),BorderStyle=BorderStyle.None,ReadOnly=true,DetectUrls=false,ScrollBars=RichTextBoxScrollBars.Vertical,TabStop=false};
    events.Text="Loading events...";
    eventsPanel.Controls.Add(events);

    var settings=new FramePanel{Left=24,Top=590,Width=1012,Height=132};Controls.Add(settings);
    settings.Controls.Add(MakeLabel("GAME SETTINGS",20,10,240,25,12f,Theme.White,FontStyle.Bold));
    settings.Controls.Add(MakeLabel("FPS TARGET",20,40,180,18,8.5f,Theme.Muted,FontStyle.Bold));
    settings.Controls.Add(MakeLabel("WINDOW MODE",220,40,230,18,8.5f,Theme.Muted,FontStyle.Bold));
    settings.Controls.Add(MakeLabel("WIDTH",490,40,150,18,8.5f,Theme.Muted,FontStyle.Bold));
    settings.Controls.Add(MakeLabel("HEIGHT",670,40,150,18,8.5f,Theme.Muted,FontStyle.Bold));
    fpsChoice.SetBounds(20,62,180,30);displayChoice.SetBounds(220,62,240,30);widthChoice.SetBounds(490,62,150,30);heightChoice.SetBounds(670,62,150,30);
    fpsChoice.Items.AddRange(new object[]{"Client default","30 FPS","60 FPS","120 FPS","144 FPS","165 FPS","240 FPS","Uncapped"});
    displayChoice.Items.AddRange(PlayerSettings.Displays);
    PlayerSettings saved;
    try{saved=PlayerSettings.Load();}catch{saved=new PlayerSettings();}
    // A saved FPS value not found in FpsChoices falls back to index 0. Width and height are
    // clamped first because NumericUpDown throws when Value is set outside its Minimum–Maximum
    // range.
    var fpsIndex=Array.IndexOf(PlayerSettings.FpsChoices,saved.Fps);fpsChoice.SelectedIndex=fpsIndex>=0?fpsIndex:0;displayChoice.SelectedItem=saved.Display;if(displayChoice.SelectedIndex<0)displayChoice.SelectedIndex=0;widthChoice.Value=Math.Clamp(saved.Width,(int)widthChoice.Minimum,(int)widthChoice.Maximum);heightChoice.Value=Math.Clamp(saved.Height,(int)heightChoice.Minimum,(int)heightChoice.Maximum);
    foreach(Control c in new Control[]{fpsChoice,displayChoice,widthChoice,heightChoice}){c.BackColor=Theme.Track;c.ForeColor=Theme.White;c.Font=Theme.Text(10);settings.Controls.Add(c);}
    displayChoice.SelectedIndexChanged+=(_,_)=>widthChoice.Enabled=heightChoice.Enabled=displayChoice.SelectedIndex==1; // width/height only apply to display mode 1
    // The selection above was made before the handler was attached, so the enabled state has to be
    // set once here as well.
    widthChoice.Enabled=heightChoice.Enabled=displayChoice.SelectedIndex==1;
    cursorChoice.Location=new Point(842,67);cursorChoice.Checked=saved.CursorFix;cursorChoice.ForeColor=Theme.White;cursorChoice.BackColor=Color.Transparent;cursorChoice.Font=Theme.Text(9.5f,FontStyle.Bold);settings.Controls.Add(cursorChoice);settings.Controls.Add(MakeLabel("Cursor fix",842,40,145,18,8.5f,Theme.Muted,FontStyle.Bold));
    cursorChoice.Text="Enabled";
    // footer
    launcherUpdate=MakeButton("CHECK LAUNCHER",24,742,205,false);
    update=MakeButton("CHECK GAME",243,742,205,false);
    play=MakeButton("PLAY NOW",462,742,574,true);
    Controls.Add(launcherUpdate);Controls.Add(update);Controls.Add(play);
    launcherUpdate.Click+=async(_,_)=>await CheckLauncherAsync();
    update.Click+=async(_,_)=>await CheckAsync();
    play.Click+=async(_,_)=>await LaunchAsync();
    Controls.Add(MakeLabel("VALVADOR CLASSIC   •   LAUNCHER "+SelfUpdate.CurrentShortVersion,24,810,1012,20,8.5f,Theme.Muted,FontStyle.Regular,ContentAlignment.MiddleCenter));

    // If the engine cannot be built, the error goes in the status area and the engine stays null,
    // which disables update here and play on the next line.
    try{engine=new PatchEngine(AppContext.BaseDirectory);installedValue.Text=engine.InstalledVersion().ToString();}
    catch(Exception ex){status.Text="Launcher configuration error: "+ex.Message;status.ForeColor=Theme.Alert;notes.Text="Check patcher-config.json beside CytaTix.exe.";events.Text="Events unavailable until launcher configuration is valid.";update.Enabled=false;}
    play.Enabled=engine is not null&&File.Exists(engine.GamePath);
    Shown+=async(_,_)=>
    {
        SetRoundedWindow();
        var area=Screen.FromControl(this).WorkingArea;
        // Re-centres the window on the working area of its current screen; Math.Max keeps the
        // top-left corner on screen when the window is larger than that area.
        Location=new Point(area.Left+Math.Max(0,(area.Width-Width)/2),area.Top+Math.Max(0,(area.Height-Height)/2));
        // Not awaited, so the content panels load while the patch check runs.
        _=LoadOnlineContentAsync();
        if(engine is not null)await CheckAsync();
    };
 }

 private void SetRoundedWindow()
 {
    // A zero-sized window has no shape to clip to, so the region is left unchanged.
    if(Width<=0||Height<=0)
        return;
    using var path=Theme.Rounded(new Rectangle(0,0,Width,Height),16);
    Region=new Region(path);
 }

 private void DragMouseDown(object sender,MouseEventArgs e)
 {
    if(e.Button!=MouseButtons.Left)
        return;
    dragging=true;
    // The offset starts relative to the control that was clicked, then gets converted to form
    // client coordinates. Without this, grabbing the logo or a label would make the window jump by
    // that control's offset inside the form.
    dragOffset=new Point(e.X,e.Y);
    if(sender is Control control)
    {
        var screenPoint=control.PointToScreen(e.Location);
        dragOffset=PointToClient(screenPoint);
    }
 }

 private void DragMouseMove(object sender,MouseEventArgs e)
 {
    if(!dragging||e.Button!=MouseButtons.Left)
        return;
    var cursor=Cursor.Position;
    // The form has no border, so its client origin is its window origin, and screen cursor minus
    // grab offset gives the new window position.
    Location=new Point(cursor.X-dragOffset.X,cursor.Y-dragOffset.Y);
 }

 private void DragMouseUp(object sender,MouseEventArgs e)=>dragging=false;

 private static Image? LoadEmbeddedLogo()
 {
    try
    {
        using var stream=typeof(MainWindow).Assembly.GetManifestResourceStream("ZaltaRia.ValvaDor_LC_Dragon_256.png");
        if(stream is null)
            return null;
        using var image=Image.FromStream(stream);
        // The image is copied into a new Bitmap because an image from Image.FromStream needs its
        // stream to stay open, and this stream is disposed on return. Any failure just leaves the
        // logo empty.
        return new Bitmap(image);
    }
    catch
    {
        return null;
    }
 }

 private static Button MakeHeaderLinkButton(string text,int x,int y,int width)=>new()
 {
     Text=text,
     Left=x,
     Top=y,
     Width=width,
     Height=28,
     Font=Theme.Text(8.5f,FontStyle.Bold),
     ForeColor=Theme.Muted,
     BackColor=Theme.HeaderTop,
     FlatStyle=FlatStyle.Flat,
     Cursor=Cursors.Hand,
     TabStop=false,
     UseVisualStyleBackColor=false,
     FlatAppearance=
     {
         BorderColor=Theme.PanelEdge,
         BorderSize=1,
         MouseOverBackColor=ColorTranslator.FromHtml("#10283a"),
         MouseDownBackColor=ColorTranslator.FromHtml("#091722")
     }
 };

 private static void OpenExternal(Uri? uri)
 {
    if(uri is null)
        return;
    try
    {
        // UseShellExecute hands the URL to the system's default handler, usually the browser;
        // failures are ignored and the click does nothing.
        Process.Start(new ProcessStartInfo{FileName=uri.AbsoluteUri,UseShellExecute=true});
    }
    catch
    {
    }
 }

 private static Label MakeLabel(string text,int x,int y,int width,int height,float fontSize,Color color,FontStyle style=FontStyle.Regular,ContentAlignment align=ContentAlignment.MiddleLeft)=>new()
    {Text=text,Left=x,Top=y,Width=width,Height=height,Font=Theme.Text(fontSize,style),ForeColor=color,TextAlign=align,BackColor=Color.Transparent,UseMnemonic=false};

 private static Panel MakePill(string text,int x,int y,int width,int height,Color accent)
 {var p=new FramePanel{Left=x,Top=y,Width=width,Height=height,Radius=height/2};p.Controls.Add(MakeLabel(text,8,1,width-16,height-2,8.5f,accent,FontStyle.Bold,ContentAlignment.MiddleCenter));return p;}

 private static Button MakeWindowButton(string text,int x,int y)=>new()
 {
    Text=text,
    Left=x,
    Top=y,
    Width=34,
    Height=28,
    Font=Theme.Text(13,FontStyle.Bold),
    ForeColor=Theme.Muted,
    BackColor=Theme.HeaderTop,
    FlatStyle=FlatStyle.Flat,
    Cursor=Cursors.Hand,
    TabStop=false,
    UseVisualStyleBackColor=false,
    FlatAppearance=
    {
        BorderSize=0,
        MouseOverBackColor=ColorTranslator.FromHtml("#153047"),
        MouseDownBackColor=ColorTranslator.FromHtml("#0a1723")
    }
 };

 private static Button MakeButton(string text,int x,int y,int width,bool primary)=>new ModernButton
     {Text=text,Left=x,Top=y,Width=width,Height=54,Font=Theme.Text(11.5f,FontStyle.Bold),Primary=primary};

 /// <summary>
 /// Reads patcher-config.json again, finds the launcher-content address, and fills the link buttons
 /// and the two text panels. If the config is bad, the addresses stay null and both panels show
 /// their fallback text. If only the content file fails, the panels fall back to fixed file names
 /// beside latestUrl. Control properties are set directly after each await because the call starts
 /// on the UI thread and resumes there.
 /// </summary>
 private async Task LoadOnlineContentAsync()
 {
    Uri? notesUri=null,eventsUri=null;
    try
    {
        var json=await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory,"patcher-config.json"));
        var cfgOptions=new System.Text.Json.JsonSerializerOptions{PropertyNameCaseInsensitive=true};
        var config=System.Text.Json.JsonSerializer.Deserialize<PatcherConfig>(json,cfgOptions)
            ?? throw new InvalidOperationException("patcher-config.json is empty.");
        // latestUrl must be absolute HTTPS, because every other default address is resolved
        // against it.
        if(!Uri.TryCreate(config.LatestUrl,UriKind.Absolute,out var latestUri)||latestUri.Scheme!=Uri.UriSchemeHttps)
            throw new InvalidOperationException("Invalid latestUrl.");
        Uri contentUri;
        if(!string.IsNullOrWhiteSpace(config.LauncherContentUrl))
        {
            if(!TryHttpsUri(config.LauncherContentUrl,out var explicitUri))
                throw new InvalidOperationException("launcherContentUrl must be HTTPS.");
            contentUri=explicitUri;
        }
        else
        {
            // Resolving a relative name against latestUri replaces the last path segment, so the
            // content file must sit in the same server folder as the latest file.
            contentUri=new Uri(latestUri,"launcher-content.json");
        }
        var content=new LauncherContentConfig();
        try
        {
            using var contentResponse=await NotesClient.GetAsync(contentUri);
            contentResponse.EnsureSuccessStatusCode();
            var contentJson=await contentResponse.Content.ReadAsStringAsync();
            var contentOptions=new System.Text.Json.JsonSerializerOptions{PropertyNameCaseInsensitive=true};
            content=System.Text.Json.JsonSerializer.Deserialize<LauncherContentConfig>(contentJson,contentOptions)
                ?? new LauncherContentConfig();
        }
        catch
        {
            // Older servers do not have launcher-content.json yet. Fall back to fixed filenames.
        }
        // Each link must be an absolute HTTPS URL; a missing or non-HTTPS value disables its
        // button rather than opening an unexpected address.
        websiteUri=ValidHttpsOrNull(content.WebsiteUrl);
        discordUri=ValidHttpsOrNull(content.DiscordUrl);
        supportUri=ValidHttpsOrNull(content.SupportUrl);
        websiteButton.Enabled=websiteUri is not null;
        discordButton.Enabled=discordUri is not null;
        supportButton.Enabled=supportUri is not null;
        // A valid address from the content file wins; otherwise the fixed file name is resolved
        // beside latestUrl.
        notesUri=ValidHttpsOrNull(content.PatchNotesUrl)??new Uri(latestUri,"patch-notes.txt");
        eventsUri=ValidHttpsOrNull(content.EventsUrl)??new Uri(latestUri,"events.txt");
    }
    catch{websiteButton.Enabled=discordButton.Enabled=supportButton.Enabled=false;}
    notes.Text=await DownloadPanelTextAsync(notesUri,"No patch notes published yet.\n\nEdit patch-notes.txt on the patch server to change this panel.");
    events.Text=await DownloadPanelTextAsync(eventsUri,"No active events published yet.\n\nEdit events.txt on the patch server to change this panel.");
 }

 /// <summary>Parses an absolute HTTPS URL; returns false for anything else.</summary>
 private static bool TryHttpsUri(string? text,out Uri uri)
 {
    // The out parameter must be set on every return path, so it gets null here and is only
    // replaced on success.
    uri=null!;
    if(string.IsNullOrWhiteSpace(text))
        return false;
    if(!Uri.TryCreate(text.Trim(),UriKind.Absolute,out var parsed)||parsed.Scheme!=Uri.UriSchemeHttps)
        return false;
    uri=parsed;
    return true;
 }

 private static Uri? ValidHttpsOrNull(string? text)=>TryHttpsUri(text,out var uri)?uri:null;

 private static async Task<string> DownloadPanelTextAsync(Uri? uri,string fallback)
 {
    if(uri is null)
        return fallback;
    try
    {
        using var response=await NotesClient.GetAsync(uri);
        response.EnsureSuccessStatusCode();
        var text=await response.Content.ReadAsStringAsync();
        // Whitespace-only text counts as nothing published. Longer text is cut to its first 6000
        // characters and then trimmed, so a 10000-character file shows at most 6000.
        return string.IsNullOrWhiteSpace(text)?fallback:text[..Math.Min(text.Length,6000)].Trim();
    }
    catch{return fallback;}
 }

 /// <summary>
 /// Runs the launcher self-update check under the same busy guard as patching. If an update has
 /// started, the window closes at once. Otherwise the caption shows the result, and an
 /// OnlineVersion of "?" counts as a failed check.
 /// </summary>
 private async Task CheckLauncherAsync()
 {
    if(busy)
        return;
    busy=true;
    launcherUpdate.Enabled=update.Enabled=play.Enabled=false;
    status.ForeColor=Theme.White;
    status.Text="Checking launcher "+SelfUpdate.CurrentShortVersion+"...";
    progressCaption.Text="LAUNCHER";
    try
    {
        var result=await SelfUpdate.CheckAndStartAsync();
        status.Text=result.Message;
        if(result.Started)
        {
            status.ForeColor=Theme.Good;
            progressCaption.Text="RESTARTING";
            // Closing the main form disposes it, which is why the finally block checks IsDisposed
            // before touching the buttons.
            Close();
            return;
        }
        progressCaption.Text=result.OnlineVersion=="?"?"CHECK FAILED":"UP TO DATE";
        status.ForeColor=result.OnlineVersion=="?"?Theme.Alert:Theme.Good;
    }
    finally
    {
        busy=false;
        if(!IsDisposed)
        {
            launcherUpdate.Enabled=true;
            update.Enabled=engine is not null;
            play.Enabled=engine is not null && File.Exists(engine.GamePath);
        }
    }
 }

 private async Task CheckAsync()
 {
    // A local copy gives a single null check that holds across the awaits below.
    var engine=this.engine;
    if(busy||engine is null)return;
    busy=true;launcherUpdate.Enabled=false;update.Enabled=false;play.Enabled=false;status.ForeColor=Theme.White;progress.Value=0;progressCaption.Text="CHECKING";
    try
    {
        initialVersion=engine.InstalledVersion();
        installedValue.Text=initialVersion.ToString();
        latestValue.Text="...";
        status.Text="Checking for updates...";
        // ApplyThroughAsync runs even when the versions match; when nothing needs patching, only
        // the caption and final message differ.
        targetVersion=await engine.ServerVersionAsync();
        latestValue.Text=targetVersion.ToString();
        progressCaption.Text=targetVersion==initialVersion?"UP TO DATE":"0%";
        // Progress<T> posts each report to the context it was created on, here the UI thread, so
        // UpdateStatus can update labels safely.
        var reporter=new Progress<string>(UpdateStatus);
        await engine.ApplyThroughAsync(targetVersion,reporter);
        installedValue.Text=engine.InstalledVersion().ToString();
        progress.Value=100;
        progressCaption.Text=targetVersion==initialVersion?"UP TO DATE":"100%";
        status.Text=targetVersion==initialVersion?"You are up to date. Ready to play.":"Update complete. Ready to play.";
        status.ForeColor=Theme.Good;
    }
    catch(Exception ex)
    {
        progressCaption.Text="STOPPED";
        status.ForeColor=Theme.Alert;
        status.Text="Update stopped: "+ex.Message;
        // Any failure from the version query or from patching stops the run, shows a warning, and
        // leaves the installed number as read at the start.
        MessageBox.Show(this,ex.Message,"Patch failed",MessageBoxButtons.OK,MessageBoxIcon.Warning);
    }
    finally{busy=false;launcherUpdate.Enabled=true;update.Enabled=engine is not null;play.Enabled=engine is not null&&File.Exists(engine.GamePath);}
 }

 /// <summary>
 /// Turns a status line into a bar position. If initialVersion is 10 and targetVersion is 15, the
 /// range is 5: "Downloading 13.zip" gives 13-1-10 = 2, or 40%, and "Applied 13.zip" gives 3, or
 /// 60%. Other messages only change the text.
 /// </summary>
 private void UpdateStatus(string message)
 {
    status.Text=message;
    // A server version at or below the installed one gives a range of zero, and the bar is left
    // alone so the division below never divides by zero.
    var range=Math.Max(0,targetVersion-initialVersion);
    if(range==0)
        return;
    var download=Regex.Match(message,@"^Downloading (\d+)\.zip");
    var applied=Regex.Match(message,@"^Applied (\d+)\.zip");
    int done;
    if(download.Success)
        done=int.Parse(download.Groups[1].Value)-1-initialVersion;
    else if(applied.Success)
        done=int.Parse(applied.Groups[1].Value)-initialVersion;
    else return;
    // The clamp keeps done between 0 and range, so messages about versions outside the range
    // cannot push the bar below 0 or above 100.
    progress.Value=(int)Math.Round(100.0*Math.Clamp(done,0,range)/range);
    progressCaption.Text=progress.Value+"%";
 }

 private async Task LaunchAsync()
 {
    // Playing needs a working engine and an existing client file, and cannot start during a check
    // or update.
    if(busy||engine is null||!File.Exists(engine.GamePath))return;
    busy=true;play.Enabled=update.Enabled=launcherUpdate.Enabled=false;
    try
    {
        // The FPS combo's index is used directly on PlayerSettings.FpsChoices, so the eight labels
        // in the constructor must stay in the same order and number as that array.
        var settings=new PlayerSettings{Fps=PlayerSettings.FpsChoices[fpsChoice.SelectedIndex],Display=(string)displayChoice.SelectedItem!,Width=(int)widthChoice.Value,Height=(int)heightChoice.Value,CursorFix=cursorChoice.Checked};
        // The previously saved settings are loaded and passed in before Save overwrites them with
        // the new choices; if this throws, the window shows the error and nothing is saved.
        DisplayLaunch.Recover(AppContext.BaseDirectory,PlayerSettings.Load());
        settings.Save();
        // The launcher hides during the start and closes once StartAsync finishes. If the start
        // fails, the catch brings the window back and shows the error.
        Hide();
        await GameLaunch.StartAsync(engine.GamePath,settings,engine.ApprovedClientManifestUrl);
        Close();
    }
    catch(Exception ex) {Show();MessageBox.Show(this,ex.Message,"Launch / display settings",MessageBoxButtons.OK,MessageBoxIcon.Error);}
    finally{busy=false;if(!IsDisposed){play.Enabled=true;update.Enabled=true;launcherUpdate.Enabled=true;}}
 }
}
