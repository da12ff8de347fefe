/*
 * Builds the WPF controls for the window's per-game tuning sections: rate rows, player modifier
 * rows, managed world presets and an export action. Each builder creates its controls, stores them
 * on a small state object (PlanetCrafterPanel, PlayerModifierState, WorldPresetSection,
 * ActionsSection) and points event handlers at that object's methods. It then runs an initial load
 * or draw and returns the element for the caller to place. Window-level state in use includes the
 * "Switch" style resource, the library list and selectedWorldConfigs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace BellaRo;

public partial class MainWindow: Window{

/// <summary>
/// Adds a world picker, then one row per entry in PlanetCrafterSettings.Rates. Each row's Draw is
/// collected in panel.drawRows, so the panel can redraw every row at once.
/// </summary>
FrameworkElement PlanetCrafterControls(Game game){
  var panel=new PlanetCrafterPanel();
  var rows=new StackPanel();
  panel.choices=new ComboBox{Width=210,Height=28,FontSize=12,FontFamily=FontFamily,Foreground=Foreground,
    Template=(ControlTemplate)XamlReader.Parse(LootPickerTemplate)};
  var itemStyle=new Style(typeof(ComboBoxItem));
  itemStyle.Setters.Add(new Setter(Control.ForegroundProperty,Foreground));
  itemStyle.Setters.Add(new Setter(Control.BackgroundProperty,Paint("#242735")));
  panel.choices.ItemContainerStyle=itemStyle;
  panel.refresh=new Button{Content="Refresh worlds",FontSize=11,Padding=new(6,2,6,2),Margin=new(6,0,0,0)};
  var picker=new WrapPanel{Margin=new(8,4,0,4)};
  var worldLabel=Text("World",12,Muted);
  worldLabel.Margin=new(0,0,6,0);
  worldLabel.VerticalAlignment=VerticalAlignment.Center;
  picker.Children.Add(worldLabel);
  picker.Children.Add(panel.choices);
  picker.Children.Add(panel.refresh);
  rows.Children.Add(picker);
  panel.feedback=new TextBlock{Foreground=Muted,FontSize=11,TextWrapping=TextWrapping.Wrap,Margin=new(8,3,4,6)};
  // A polite live setting lets screen readers announce feedback changes without interrupting the
  // user.
  AutomationProperties.SetLiveSetting(panel.feedback,AutomationLiveSetting.Polite);
  SetAccessibleName(panel.choices,"Planet Crafter saved world");
  // The panel's state flags are reset before any handler is attached, so the first events see a
  // clean state.
  panel.selected=null;
  panel.busy=false;
  panel.picking=false;
  panel.drawRows=new List<Action<bool>>();
  foreach(var rate in PlanetCrafterSettings.Rates){
    var row=new PlanetCrafterRateRow{panel=panel,rate=rate};
    // MaxLength stops typing after 8 characters.
    row.edit=new TextBox{Width=46,Height=27,TextAlignment=TextAlignment.Center,VerticalContentAlignment=VerticalAlignment.Center,
      Foreground=Foreground,Background=Paint("#262837"),BorderBrush=Paint("#686B80"),CaretBrush=Brushes.White,MaxLength=8};
    row.apply=new Button{Content="Apply",FontSize=11,Padding=new(5,2,5,2),Margin=new(4,0,0,0)};
    row.enable=new CheckBox{Style=(Style)Resources["Switch"]};
    row.state=Text("Off",11,Muted);
    row.state.Margin=new(6,0,4,0);
    row.state.VerticalAlignment=VerticalAlignment.Center;
    var controls=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
    controls.Children.Add(row.edit);
    controls.Children.Add(row.apply);
    controls.Children.Add(row.state);
    controls.Children.Add(row.enable);
    SetAccessibleName(row.edit,row.rate.Label+" multiplier, zero to two in steps of one tenth");
    SetAccessibleName(row.enable,row.rate.Label+" override");
    SetAccessibleName(row.apply,"Apply "+row.rate.Label.ToLowerInvariant());
    rows.Children.Add(Row("\uE9D5",row.rate.Label,row.rate.Description,controls));
    // Handlers are attached only after the row's panel, rate and controls are set, because the
    // handlers are methods on that row.
    row.edit.TextChanged+=row.EditChanged;
    row.edit.KeyDown+=row.EditKeyDown;
    row.enable.Click+=row.EnableClicked;
    row.apply.Click+=row.ApplyClicked;
    row.panel.drawRows.Add(row.Draw);
  }
  rows.Children.Add(panel.feedback);
  // Both handlers are hooked before Reload(true), so any selection change made during that reload
  // also runs WorldChanged.
  panel.choices.SelectionChanged+=panel.WorldChanged;
  panel.refresh.Click+=panel.RefreshClicked;
  panel.Reload(true);
  // Draw runs after Reload, so the first drawing reflects the loaded world list.
  panel.Draw();
  return rows;
}

/// <summary>
/// All modifier rows share one feedback block. Its starting text depends on whether game.Folder is
/// null.
/// </summary>
FrameworkElement PlayerModifierControls(Game game){
  var panel=new StackPanel();
  var heading=Text("PLAYER MODIFIERS",11,Muted);
  heading.Margin=new(1,8,0,5);
  panel.Children.Add(heading);
  var feedback=new TextBlock{Foreground=Muted,FontSize=11,TextWrapping=TextWrapping.Wrap,Margin=new(4,1,4,8),
    Text=game.Folder==null?"Install the game on this PC to enable player modifiers.":"Movement speed changes live in a local world with the current mod. Other player modifiers load at game start."};
  AutomationProperties.SetLiveSetting(feedback,AutomationLiveSetting.Polite);
  panel.Children.Add(feedback);
  foreach(var option in SevenDaysModifiers.Options)
    panel.Children.Add(PlayerModifierRow(game,option,feedback));
  return panel;
}

/// <summary>
/// The current state is read before any controls are wired. If StackFileError accepts the
/// exception, a disabled row showing "Unavailable" and the exception message is returned early,
/// with no handlers attached.
/// </summary>
FrameworkElement PlayerModifierRow(Game game,SevenDaysModifiers.Option option,TextBlock feedback){
  var modifier=new PlayerModifierState{option=option,game=game,feedback=feedback};
  var controls=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
  modifier.toggle=new CheckBox{Style=(Style)Resources["Switch"]};
  SetAccessibleName(modifier.toggle,modifier.option.Title);
  modifier.label=Text("Off",11,Muted);
  modifier.label.Margin=new(8,0,3,0);
  modifier.label.VerticalAlignment=VerticalAlignment.Center;
  try{
    modifier.state=SevenDaysModifiers.ReadState(modifier.option.Id,null);
  }catch(Exception ex) when(StackFileError(ex)){
    modifier.label.Text="Unavailable";
    modifier.toggle.IsEnabled=false;
    controls.Children.Add(modifier.label);
    controls.Children.Add(modifier.toggle);
    return Row("\uE946",modifier.option.Title,ex.Message,controls);
  }
  // Only the "speed" option gets the textbox and the step and apply buttons. For other options
  // these stay null, and the null checks below skip wiring them.
  modifier.speed=null;
  modifier.apply=null;
  modifier.slower=null;
  modifier.faster=null;
  if(modifier.option.Id=="speed"){
    modifier.speed=new TextBox{Width=66,MinHeight=26,TextAlignment=TextAlignment.Center,MaxLength=12,VerticalContentAlignment=VerticalAlignment.Center,
      Foreground=Foreground,Background=Paint("#262837"),CaretBrush=Brushes.White,BorderBrush=Paint("#686B80"),
      ToolTip="Movement speed multiplier (0.25–10× in 0.25 steps). Above 2× is experimental.",
      Text=(modifier.state.Multiplier??1.5).ToString(CultureInfo.CurrentCulture)};
    SetAccessibleName(modifier.speed,"Movement speed multiplier, 0.25 to 10 in 0.25 steps");
    modifier.slower=new Button{Content="−",Margin=new(4,0,0,0),Width=26,MinHeight=26,FontSize=12};
    modifier.faster=new Button{Content="+",Margin=new(4,0,0,0),Width=26,MinHeight=26,FontSize=12};
    SetAccessibleName(modifier.slower,"Decrease movement speed by 0.25");
    SetAccessibleName(modifier.faster,"Increase movement speed by 0.25");
    modifier.apply=new Button{Content="Apply",Margin=new(4,0,0,0),Padding=new(6,2,6,2),FontSize=11};
    controls.Children.Add(modifier.speed);
    controls.Children.Add(modifier.slower);
    controls.Children.Add(modifier.faster);
    controls.Children.Add(modifier.apply);
  }
  controls.Children.Add(modifier.label);
  controls.Children.Add(modifier.toggle);
  // The writing flag is cleared before handlers are attached.
  modifier.writing=false;
  modifier.toggle.Click+=modifier.ToggleClicked;
  if(modifier.apply!=null)modifier.apply.Click+=modifier.ApplyClicked;
  if(modifier.slower!=null)modifier.slower.Click+=modifier.SlowerClicked;
  if(modifier.faster!=null)modifier.faster.Click+=modifier.FasterClicked;
  if(modifier.speed!=null){
    modifier.speed.TextChanged+=modifier.SpeedChanged;
    modifier.speed.KeyDown+=modifier.SpeedKeyDown;
  }
  // Refresh runs after wiring, so the toggle and label start from the state read above.
  modifier.Refresh();
  // The same note is appended to the row description and to its tooltip; speed gets the
  // live-change warning, and every other option gets the next-launch note.
  var note=modifier.option.Id=="speed"?" Applies live with the current local mod. Above 2× is experimental and may cause clipping or falling through terrain; Off returns to 1×.":" Loads on the next game launch.";
  var element=Row("\uE946",modifier.option.Title,modifier.option.Description+note,controls);
  element.ToolTip=modifier.option.Description+note;
  return element;
}

/// <summary>
/// Builds a preset section whose fields, title and picker wording come from game.SteamId. The
/// edits, applies, labels and toggles arrays are indexed by field position, so index i ties
/// together the controls for one field.
/// </summary>
FrameworkElement ManagedPresetControl(Game game,GameProfile profile){
  var preset=new WorldPresetSection{owner=this,game=game,profile=profile};
  preset.id=preset.game.SteamId;
  preset.fields=ManagedWorldPreset.Fields(preset.id);
  // isWorld is true only for the VRising id. It switches the picker's accessible name between
  // world and dedicated server.
  preset.isWorld=preset.id==ManagedWorldPreset.VRising;
  var panel=new StackPanel{Margin=new(0,0,0,8)};
  preset.world=new ComboBox{MinWidth=150,MaxWidth=280,VerticalContentAlignment=VerticalAlignment.Center};
  SetAccessibleName(preset.world,preset.isWorld?"Select private world":"Select dedicated server");
  preset.browse=new Button{Content="Browse…",FontSize=11,Margin=new(5,0,0,0)};
  // Any id other than the two named ones falls through to the "Experience and stamina" title.
  var title=preset.id switch{
    ManagedWorldPreset.Enshrouded=>"Mining effectiveness",
    ManagedWorldPreset.VRising=>"Gathering and crafting",
    _=>"Experience and stamina"};
  var heading=Text(title,14,Foreground);
  heading.Margin=new(8,2,0,4);
  panel.Children.Add(heading);
  var picker=new WrapPanel{Margin=new(8,2,0,4)};
  picker.Children.Add(preset.world);
  picker.Children.Add(preset.browse);
  panel.Children.Add(picker);
  preset.edits=new TextBox[preset.fields.Length];
  preset.toggles=new CheckBox[preset.fields.Length];
  preset.labels=new TextBlock[preset.fields.Length];
  preset.applies=new Button[preset.fields.Length];
  for(int i=0;i<preset.fields.Length;i++){
    var field=preset.fields[i];
    var controls=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
    preset.edits[i]=new TextBox{Width=60,Height=26,MaxLength=12,TextAlignment=TextAlignment.Center,VerticalContentAlignment=VerticalAlignment.Center,
      Foreground=Foreground,CaretBrush=Brushes.White,Background=Paint("#262837"),BorderBrush=Paint("#686B80"),Margin=new(3,0,6,0),
      ToolTip=$"{field.Label} · {field.Min}–{field.Max}×"};
    SetAccessibleName(preset.edits[i],field.Label+" multiplier");
    preset.applies[i]=new Button{Content="Apply",FontSize=11,Margin=new(0,0,6,0)};
    preset.labels[i]=Text("Off",11,Muted);
    preset.labels[i].VerticalAlignment=VerticalAlignment.Center;
    preset.labels[i].Margin=new(0,0,3,0);
    preset.toggles[i]=new CheckBox{Style=(Style)Resources["Switch"]};
    SetAccessibleName(preset.toggles[i],"Enable "+field.Label);
    controls.Children.Add(preset.edits[i]);
    controls.Children.Add(preset.applies[i]);
    controls.Children.Add(preset.labels[i]);
    controls.Children.Add(preset.toggles[i]);
    // Only the Palworld id gets the " · BellaRo range" suffix after the min–max text.
    var range=$"{field.Min}–{field.Max}×"+(preset.id==ManagedWorldPreset.Palworld?" · BellaRo range":"");
    panel.Children.Add(Row("\uE9E9",field.Label,range,controls));
  }
  var details=new Button{Content="Test details",FontSize=11,Padding=new(5,0,5,0)};
  details.Click+=preset.OnShowProfile;
  var infoRow=new DockPanel{Margin=new(8,1,3,1)};
  DockPanel.SetDock(details,Dock.Right);
  infoRow.Children.Add(details);
  preset.info=new TextBlock{Foreground=Muted,FontSize=11,TextWrapping=TextWrapping.Wrap};
  AutomationProperties.SetLiveSetting(preset.info,AutomationLiveSetting.Polite);
  infoRow.Children.Add(preset.info);
  panel.Children.Add(infoRow);
  preset.state=null;
  preset.path=null;
  preset.busy=false;
  // Reads fields[0], so a preset needs at least one field. ElementAtOrDefault(1) yields null for a
  // single-field preset, which makes the second default null.
  preset.defaults=new ManagedWorldPreset.Values(preset.fields[0].Default,preset.fields.ElementAtOrDefault(1)?.Default);
  // Defaults are shown and controls updated before any file is loaded, so the rows display
  // sensible values while no world is chosen.
  preset.ShowRates(preset.defaults);
  preset.UpdateControls();
  // SelectionChanged is hooked before the list is filled, so the automatic SelectedIndex=0 below
  // loads that file through OnWorldChanged.
  preset.world.SelectionChanged+=preset.OnWorldChanged;
  preset.browse.Click+=preset.OnBrowse;
  for(int i=0;i<preset.fields.Length;i++){
    // Each field gets its own WorldPresetField holding the index as a value. A lambda capturing
    // the loop variable i would see its final value rather than each field's index.
    var handler=new WorldPresetField{section=preset,field=i};
    handler.section.toggles[handler.field].Click+=handler.OnToggle;
    handler.section.applies[handler.field].Click+=handler.OnApply;
  }
  // Discovery searches the Folder of every game in the library.
  var found=WorldPresetDiscovery.Find(preset.id,library.Select(x=>x.Folder));
  foreach(var path in found)
    preset.world.Items.Add(new ComboBoxItem{Content=WorldPresetDiscovery.DisplayName(preset.id,path),ToolTip=path,Tag=path});
  // A remembered choice wins if its file still exists. Otherwise the list auto-selects only when
  // exactly one file was found, and info asks for a selection when several exist or for the file
  // name when none do.
  if(selectedWorldConfigs.TryGetValue(preset.id,out var chosen)&&File.Exists(chosen))preset.AddWorld(chosen);
  else if(found.Length==1)preset.world.SelectedIndex=0;
  else preset.info.Text=found.Length>1?"Select a world to see its settings.":"Browse to "+ManagedWorldPreset.FileName(preset.id)+".";
  return panel;
}

/// <summary>
/// Used as an exception filter: only these types count as expected preset failures, and any other
/// exception is not caught by a filter built on it.
/// </summary>
static bool PresetError(Exception ex)=>
  ex is IOException or InvalidDataException or UnauthorizedAccessException or SecurityException
     or JsonException or ArgumentException or InvalidOperationException or Win32Exception;

/// <summary>
/// The export section owns a wrap panel of actions plus a feedback line beneath it, both added to
/// the caller's panel in that order.
/// </summary>
void AddExportAction(Game game,StackPanel panel){
  var export=new ActionsSection{owner=this,game=game};
  export.actions=new WrapPanel();
  export.feedback=new TextBlock{FontSize=12,Foreground=Muted,TextWrapping=TextWrapping.Wrap,Margin=new(0,4,0,9)};
  panel.Children.Add(export.actions);
  panel.Children.Add(export.feedback);
  export.AddAction("Export default config copy…",export.ExportWorldSettings,true);
}

string? PickSettings(string name){
  // The filter uses the file name as both display text and pattern, so the dialog lists only files
  // with exactly that name.
  var dialog=new OpenFileDialog{Title="Choose "+name,FileName=name,Filter=name+"|"+name,CheckFileExists=true};
  // ShowDialog returns false or null when the user cancels, and either case yields null here.
  if(dialog.ShowDialog(this)!=true)
    return null;
  return dialog.FileName;
}
}
