/*
 * Shows the account's active devices in a WPF window built in code, and lets the user remove them.
 * Load fetches the list through ApiClient, then rebuilds the summary and one row per active
 * device. Load runs on Loaded, from Refresh, and after each removal. The loading flag and the
 * disabled controls keep those runs from overlapping, and the controls come back only while the
 * client is signed in.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Text.Json;
using System.Linq;

namespace Garradex.WindowsHub;
public sealed class DevicesWindow : Window{
 readonly ApiClient api;
 readonly StackPanel rows=new();
 readonly TextBlock summary=new(){TextWrapping=TextWrapping.Wrap,Margin=new(0,12,0,18)};
 readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap,Margin=new(0,12,0,12)};
 readonly Button refresh=new(){Content="_Refresh",Margin=new(0,0,10,0)};
 /// <summary>
 /// Set for the whole of a Load run, so a second Load from Refresh or a removal returns at once
 /// instead of building the rows twice.
 /// </summary>
 bool loading;
 public DevicesWindow(ApiClient client){
  api=client;
  Title="Devices · GARRADEX HUB";
  Width=660;Height=510;MinWidth=540;MinHeight=400;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  Background=(System.Windows.Media.Brush)Application.Current.FindResource("Shell");
  Foreground=(System.Windows.Media.Brush)Application.Current.FindResource("Ink");
  // The rows hold, in order, the title, the summary, the scrolling device list that takes the
  // remaining height, the status line and the button bar.
  var root=new Grid{Margin=new(24)};root.RowDefinitions.Add(new(){Height=GridLength.Auto});root.RowDefinitions.Add(new(){Height=GridLength.Auto});root.RowDefinitions.Add(new());root.RowDefinitions.Add(new(){Height=GridLength.Auto});root.RowDefinitions.Add(new(){Height=GridLength.Auto});
  root.Children.Add(new TextBlock{Text="Your devices",FontSize=24,FontWeight=FontWeights.Bold});
  Grid.SetRow(summary,1);root.Children.Add(summary);
  var scroll=new ScrollViewer{Content=rows,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
  Grid.SetRow(scroll,2);root.Children.Add(scroll);
  Grid.SetRow(status,3);root.Children.Add(status);
  // The polite live setting lets screen readers announce status changes, such as errors or
  // removals, without interrupting the user.
  AutomationProperties.SetLiveSetting(status,AutomationLiveSetting.Polite);
  var panel=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right} ;
  var close=new Button{Content="_Close",IsCancel=true};
  close.Click+=(_,_)=>Close();refresh.Click+=async(_,_)=>await Load();panel.Children.Add(refresh);panel.Children.Add(close);
  Grid.SetRow(panel,4);root.Children.Add(panel);Content=root;
  Loaded+=async(_,_)=>await Load();
 }
 async Task Load(){
  if(loading)return;loading=true;refresh.IsEnabled=false;rows.IsEnabled=false;status.Text="Loading devices…";
  try{
   var result=await api.Devices();var current=JsonFields.S(result,"current_device_id");
   // Only devices whose status is "active" are counted and listed. Other entries in the response
   // are ignored.
   var active=result.GetProperty("devices").EnumerateArray().Where(d=>JsonFields.S(d,"status")=="active").ToArray();
   // The cache seconds are divided as integers, so 259200 reads as 72 hours and 5400 reads as 1.
   summary.Text=$"{active.Length} of {JsonFields.N(result,"device_limit")} devices registered. Removing a device frees a slot and stops new license refreshes. Cached licenses expire within {JsonFields.N(result,"offline_cache_seconds")/3600} hours of their last refresh.";
   // Clearing before the loop keeps a reload from appending a second copy of each row.
   rows.Children.Clear();
   foreach(var item in active){
    // id, name and isCurrent are per-iteration locals, so each Remove handler keeps its own
    // device.
    var id=JsonFields.S(item,"id");var name=JsonFields.S(item,"name");var isCurrent=id==current;
    var row=new DockPanel{Margin=new(0,0,0,12),LastChildFill=true};
    var remove=new Button{Content="Remove",Margin=new(12,0,0,0),VerticalAlignment=VerticalAlignment.Center};
    // Every row's button reads Remove, so the accessible name carries the device name to tell the
    // buttons apart.
    AutomationProperties.SetName(remove,"Remove device "+name);DockPanel.SetDock(remove,Dock.Right);row.Children.Add(remove);
    // Any platform other than "windows" is labelled macOS. last_seen_at is read as milliseconds
    // since the Unix epoch and shown in local time in the short general format.
    var text=new StackPanel{Children={new TextBlock{Text=name+(isCurrent?" · This device":""),TextWrapping=TextWrapping.Wrap,FontWeight=FontWeights.SemiBold},new TextBlock{Text=$"{(JsonFields.S(item,"platform")=="windows"?"Windows":"macOS")} · Last seen {DateTimeOffset.FromUnixTimeMilliseconds(JsonFields.N(item,"last_seen_at")).ToLocalTime():g}",TextWrapping=TextWrapping.Wrap,Foreground=(System.Windows.Media.Brush)Application.Current.FindResource("Muted")}}};
    row.Children.Add(text);rows.Children.Add(row);
    // The confirmation defaults to No. Removing the current device closes the window instead of
    // reloading. For any other device the message is set after Load, because a successful Load
    // overwrites the status text.
    remove.Click+=async(_,_)=>{var question=isCurrent?"Remove this device and sign out here?":"Remove "+name+" from your account?";if(MessageBox.Show(this,question,"Remove device",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)return;rows.IsEnabled=refresh.IsEnabled=false;try{await api.RemoveDevice(id,isCurrent);if(isCurrent){Close();return;}await Load();status.Text=name+" was removed.";}catch(Exception e){status.Text=e.Message;}finally{rows.IsEnabled=refresh.IsEnabled=api.SignedIn;}};
   }
   status.Text=active.Length==0?"No active devices.":"";
  }catch(Exception e){status.Text=e.Message;}finally{loading=false;refresh.IsEnabled=rows.IsEnabled=api.SignedIn;}
 }
}
