/*
 * Builds a background picker for an installer window. It adds a small toggle button on a canvas
 * above the root grid and a collapsed overlay with one tile for each variant in an embedded JSON
 * catalog. The chosen key is kept in a per-user text file, read once in the constructor and
 * written on every selection. That choice only counts while the current design's
 * allow_background_choice flag is on; otherwise default_background applies. UpdateDesign
 * re-applies localized texts, enabled states and the selected tile's border, and runs again each
 * time the window's data context raises PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace TallaLor.Installer;

internal sealed partial class BackgroundControls
{
    /// <summary>
    /// ConditionalWeakTable holds the window weakly, so an entry goes away when its window is
    /// collected; Add in the constructor throws if a second instance is built for the same window.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window,BackgroundControls>instances=new();
    readonly Window owner;
    readonly Grid root;
    readonly Grid overlay;
    readonly Button button;
    readonly Button done;
    readonly TextBlock title;
    readonly Dictionary<string,Button>tiles=new();
    readonly Dictionary<string,Border>frames=new();
    /// <summary>
    /// Set only to a key that passed Valid; null means no usable stored choice.
    /// </summary>
    string? saved;
    /// <summary>
    /// Invoked just before the overlay opens, so an audio panel can close first.
    /// </summary>
    internal Action? CloseAudio;
    internal static BackgroundControls? For(Window owner) => instances.TryGetValue(owner,out var c)?c:null;
    /// <summary>
    /// A file larger than 32 bytes is treated as absent and gives an empty string, which Valid
    /// rejects.
    /// </summary>
    internal static Func<string> ReadPreferences=static()=>File.Exists(PreferencePath)&&new FileInfo(PreferencePath).Length<=32?File.ReadAllText(PreferencePath).Trim():"";
    internal static Action<string> WritePreferences=static value=>{Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)!);InstallerDesign.AtomicWrite(PreferencePath,Encoding.UTF8.GetBytes(value));};
    /// <summary>
    /// Parsed once during type initialization, so a missing or malformed resource fails there.
    /// </summary>
    internal static readonly JsonElement Catalog=LoadCatalog();
    static string PreferencePath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Age of Ymir Installer","background.txt");
    internal bool ChoiceAllowed=>InstallerDesign.Current.Flag("allow_background_choice");
    /// <summary>
    /// Example: with the flag on and saved "x", this returns "x"; with the flag off it returns the
    /// design default, but saved is kept and returns if the flag comes back.
    /// </summary>
    internal string Selected=>ChoiceAllowed&&saved!=null?saved:InstallerDesign.Current.Text("default_background");
    /// <summary>
    /// True exactly when Selected falls back to the design default.
    /// </summary>
    internal bool UsesStudioMedia=>!ChoiceAllowed||saved==null;
    static JsonElement LoadCatalog()
    {
        using var stream=typeof(BackgroundControls).Assembly.GetManifestResourceStream("TallaLor.Installer.Backgrounds.json")!;
        // Clone copies the root out so it stays usable after the document is disposed.
        using var document=JsonDocument.Parse(stream);return document.RootElement.Clone();
    }
    /// <summary>
    /// An empty key is always rejected, whatever the catalog holds.
    /// </summary>
    internal static bool Valid(string key)=>Catalog.GetProperty("variants").EnumerateArray().Any(v=>v.GetProperty("key").GetString()==key&&key!="");
    /// <summary>
    /// Single throws when the key is missing or listed twice, so pass only a key already checked
    /// with Valid.
    /// </summary>
    internal static JsonElement Variant(string key)=>Catalog.GetProperty("variants").EnumerateArray().Single(v=>v.GetProperty("key").GetString()==key);
    internal static BitmapSource Poster(string key)
    {
        using var stream=typeof(BackgroundControls).Assembly.GetManifestResourceStream("TallaLor.Installer.Backgrounds."+key+".png")!;
        // OnLoad reads the whole stream inside EndInit, so disposing the stream afterwards is
        // fine; Freeze makes the bitmap immutable and shareable across threads.
        var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.StreamSource=stream;image.EndInit();image.Freeze();return image;
    }
    /// <summary>
    /// The culture is read by reflection from the window's data context, and the null-forgiving
    /// operators mean a missing SelectedCulture property throws here.
    /// </summary>
    string T(string key)=>LanguageCatalog.Resources((string)owner.DataContext.GetType().GetProperty("SelectedCulture")!.GetValue(owner.DataContext)!)[key];
    internal BackgroundControls(Window owner,Grid root)
    {
        this.owner=owner;this.root=root;
        // IO and access errors leave saved null, so the design default applies; any other
        // exception propagates.
        try{var read=ReadPreferences();if(Valid(read))saved=read;}catch(IOException){}catch(UnauthorizedAccessException){}
        instances.Add(owner,this);
        var icon=Branding.Symbol("\uF03E",17);icon.Margin=new Thickness(0);
        button=new Button{Name="TallaLorBackgrounds",Tag=this,Width=34,Height=36,Content=icon,Background=Brushes.Transparent,BorderThickness=new Thickness(0),Padding=new Thickness(0),Cursor=System.Windows.Input.Cursors.Hand};
        // The glyph follows the button's Foreground, so style triggers on the button also recolor
        // the icon.
        icon.SetBinding(TextBlock.ForegroundProperty,new Binding("Foreground"){Source=button});
        AutomationProperties.SetAutomationId(button,"installer-backgrounds");
        var anchor=new Canvas{Width=404,Height=632};
        Canvas.SetLeft(button,231);Canvas.SetTop(button,2);anchor.Children.Add(button);
        overlay=new Grid{Name="TallaLorBackgroundPanel",Visibility=Visibility.Collapsed};
        // Cycle keeps Tab focus inside the overlay while it is open.
        KeyboardNavigation.SetTabNavigation(overlay,KeyboardNavigationMode.Cycle);
        overlay.SetResourceReference(Panel.BackgroundProperty,"TallaLor.Scrim");
        var stack=new StackPanel();
        var heading=new StackPanel{Orientation=Orientation.Horizontal};heading.Children.Add(Branding.Symbol("\uF03E",18));title=new TextBlock{FontSize=20,FontWeight=FontWeights.SemiBold};heading.Children.Add(title);stack.Children.Add(heading);
        var grid=new UniformGrid{Columns=2,Margin=new Thickness(-4,12,-4,0)};
        foreach(var variant in Catalog.GetProperty("variants").EnumerateArray()){
            var key=variant.GetProperty("key").GetString()!;
            var image=new Image{Source=Poster(key),Width=134,Height=78,Stretch=Stretch.UniformToFill,ClipToBounds=true};
            // Mirrored variants are flipped horizontally around their center.
            if(variant.GetProperty("mirrored").GetBoolean()){image.RenderTransformOrigin=new Point(.5,.5);image.RenderTransform=new ScaleTransform(-1,1);}
            var tile=new StackPanel();tile.Children.Add(image);tile.Children.Add(new TextBlock{Tag=key,TextAlignment=TextAlignment.Center,Margin=new Thickness(0,5,0,4)});
            var frame=new Border{Child=tile,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(6),Padding=new Thickness(2)};frames[key]=frame;
            var item=new Button{Name="TallaLorBackground"+key,Tag=key,Content=frame,Padding=new Thickness(0),Margin=new Thickness(4),Cursor=System.Windows.Input.Cursors.Hand};
            // Each handler captures its own key, because a foreach variable is fresh on every
            // iteration.
            item.Click+=(_,_)=>Select(key);tiles[key]=item;grid.Children.Add(item);
        }
        stack.Children.Add(grid);
        var doneContent=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Center};doneContent.Children.Add(Branding.Symbol("\uF00C",13));doneContent.Children.Add(new TextBlock());
        done=new Button{Content=doneContent,Margin=new Thickness(0,14,0,0),Padding=new Thickness(12,9,12,9),BorderThickness=new Thickness(1)};
        done.Click+=(_,_)=>Hide();stack.Children.Add(done);
        var panel=new Border{Width=340,Padding=new Thickness(18),CornerRadius=new CornerRadius(12),BorderThickness=new Thickness(1),Child=stack,VerticalAlignment=System.Windows.VerticalAlignment.Center};
        panel.SetResourceReference(Border.BackgroundProperty,"TallaLor.Panel");panel.SetResourceReference(Border.BorderBrushProperty,"TallaLor.Border");
        overlay.Children.Add(panel);
        // Only clicks on the scrim itself close the overlay; clicks inside the panel have a
        // different OriginalSource.
        overlay.MouseLeftButtonDown+=(_,e)=>{if(e.OriginalSource==overlay)Hide();};
        // The overlay goes just below root's last existing child, and the toggle canvas on top, so
        // the toggle stays clickable above the scrim. root needs at least one child, or the index
        // is -1 and Insert throws.
        root.Children.Insert(root.Children.Count-1,overlay);root.Children.Add(anchor);
        // Opening first calls the window's non-public HidePanels and CloseAudio so only one panel
        // shows, then focuses the selected tile; tiles[Selected] throws if the design default is
        // not a catalog key.
        button.Click+=(_,_)=>{if(!ChoiceAllowed)return;if(overlay.Visibility==Visibility.Visible){Hide();return;}owner.GetType().GetMethod("HidePanels",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance)!.Invoke(owner,null);CloseAudio?.Invoke();overlay.Visibility=Visibility.Visible;tiles[Selected].Focus();};
        // Registered with handledEventsToo, so clicks those buttons already handled still close
        // the overlay; Hide(false) leaves focus on the clicked button.
        owner.AddHandler(ButtonBase.ClickEvent,new RoutedEventHandler((_,e)=>{if(e.OriginalSource is Button b && new[]{"LanguageButton","LocationButton","TallaLorSoundControls"}.Contains(b.Name))Hide(false);}),true);
        // Escape only acts while the overlay is visible, and it marks the key handled.
        owner.AddHandler(Keyboard.PreviewKeyDownEvent,new KeyEventHandler((_,e)=>{if(e.Key==Key.Escape && overlay.Visibility==Visibility.Visible){Hide();e.Handled=true;}}),true);
        var model=owner.DataContext as System.ComponentModel.INotifyPropertyChanged;
        // The handler is removed on Closed so the model stops calling into this closed window.
        if(model!=null){System.ComponentModel.PropertyChangedEventHandler changed=(_,_)=>UpdateDesign();model.PropertyChanged+=changed;owner.Closed+=(_,_)=>model.PropertyChanged-=changed;}
        UpdateDesign();
    }
    /// <summary>
    /// Focus returns to the toggle only when a visible overlay is actually closed.
    /// </summary>
    internal void Hide(bool focus=true){if(overlay.Visibility==Visibility.Visible){overlay.Visibility=Visibility.Collapsed;if(focus)button.Focus();}}
    /// <summary>
    /// The choice is stored in memory before the write, so a failed write still keeps it for this
    /// session; Branding.Refresh then redraws the window.
    /// </summary>
    internal void Select(string key){if(!ChoiceAllowed||!Valid(key))return;saved=key;try{WritePreferences(key);}catch(IOException){}catch(UnauthorizedAccessException){}Hide();Branding.Refresh(owner);}
    internal void UpdateDesign()
    {
        button.IsEnabled=ChoiceAllowed;button.ToolTip=T(ChoiceAllowed?"backgrounds":"backgroundManaged");ToolTipService.SetShowOnDisabled(button,true);
        AutomationProperties.SetName(button,T("backgrounds"));title.Text=T("backgrounds");
        ((TextBlock)((StackPanel)done.Content).Children[1]).Text=T("done");AutomationProperties.SetName(done,T("done"));
        // The resource key upper-cases the first letter, for example "forest" becomes
        // "backgroundForest". The selected tile gets the accent brush and a 2-pixel border, the
        // others 1.
        foreach(var tile in tiles){var text=T("background"+char.ToUpperInvariant(tile.Key[0])+tile.Key.Substring(1));((TextBlock)((StackPanel)frames[tile.Key].Child).Children[1]).Text=text;AutomationProperties.SetName(tile.Value,text);tile.Value.IsEnabled=ChoiceAllowed;frames[tile.Key].SetResourceReference(Border.BorderBrushProperty,Selected==tile.Key?"TallaLor.Accent":"TallaLor.Border");frames[tile.Key].BorderThickness=new Thickness(Selected==tile.Key?2:1);}
        // If the flag turns off while the overlay is open, it closes without moving focus.
        if(!ChoiceAllowed)Hide(false);
    }
}
