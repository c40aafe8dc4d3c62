/*
 * Builds a vertical form of input controls from a plugin's settings, prefilled from its saved
 * configuration, and reads them back as plain values plus secret character arrays. The constructor
 * adds one Field record per shown setting, choosing a toggle, text box, date field, file picker or
 * secret box by type. In full (non-one-time) mode it also offers removal of saved secrets the
 * plugin no longer declares. TryRead walks the records in order, stops at the first invalid one
 * and reports its label, then gathers secrets and empties the secret boxes.
 */
using Avalonia.Automation; using Avalonia.Controls; using Avalonia.Layout; using Avalonia.Media; using Avalonia.Platform.Storage; using GaldaVio.Core; using GaldaVio.Core.Data;
using GaldaVio.Core.Import; using System.Globalization;
namespace GaldaVio.Desktop;
internal sealed class PluginFields:StackPanel{
/// <summary>
/// True while a file picker is open, so a second click cannot open another picker.
/// </summary>
internal bool IsPicking{get;private set;}
readonly List<Field>fields=new();
internal PluginFields(PluginCycleSource source,bool oneTime,Func<bool>active){
Spacing=8;var plugin=source.Plugin;var config=source.Configuration;foreach(var s in plugin.Settings){if(plugin.IsManagedSecret(s.Name))continue;
// The date control is used only when all four conditions hold; the same flag later selects the
// DateField and its label.
var name=s.Name;var date=plugin.Id=="mesh"&&plugin.Authorization?.IdentityNamespace=="mos.ru"&&name=="start_date"&&s.Type==PluginSettingType.String;var label=(date?Localization.Get("MeshStartDate"):s.Label)+(s.Required?" *":"");
// In one-time mode a setting is skipped when no input is needed: a secret already saved, or a
// non-secret that is optional or already has a value.
var value=config.Values.GetValueOrDefault(name);var hasSecret=config.SavedSecrets.Contains(name);if(oneTime&&(s.Type==PluginSettingType.Secret?hasSecret:!s.Required||value!=null))continue;
var caption=Ui.Text(label,13);caption.TextWrapping=TextWrapping.Wrap;var row=new StackPanel{Spacing=4};row.Children.Add(caption);Children.Add(row);
if(s.Type==PluginSettingType.Boolean){var toggle=new ToggleSwitch{IsChecked=value is true,OnContent=Localization.Get("PluginYes"),OffContent=Localization.Get("PluginNo")};AutomationProperties.SetName(toggle,label);
// Optional booleans get an include checkbox; while it is unchecked the toggle is disabled and
// TryRead writes no value at all, rather than false.
var include=s.Required?null:new CheckBox{Content=Localization.Get("PluginSetValue"),IsChecked=value!=null};if(include!=null){toggle.IsEnabled=include.IsChecked==true;include.IsCheckedChanged+=(_,_)=>toggle.IsEnabled=include.IsChecked==true;row.Children.Add(Ui.Horizontal(10,include,toggle));}else row.Children.Add(toggle);
fields.Add(new(s,Switch:toggle,Include:include));continue;}
// A stored value such as "2024-09-01" becomes a date; text that does not parse as yyyy-MM-dd is
// passed to the DateField as is.
var text=Convert.ToString(value,CultureInfo.InvariantCulture)??"";var input=Ui.Input(text);DateField? mesh=null;if(date){mesh=new(DateOnly.TryParseExact(text,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var starts)?Ui.Date(starts):text,"MeshStartDate");AutomationProperties.SetName(mesh.View,label);}input.HorizontalAlignment=date?HorizontalAlignment.Left:HorizontalAlignment.Stretch;
AutomationProperties.SetName(input,label);CheckBox? remove=null;if(s.Type==PluginSettingType.Secret){input.PasswordChar='●';input.IsUndoEnabled=false;input.PlaceholderText=Localization.Get(hasSecret?"PluginSecretSaved":oneTime?"PluginSecretOnce":"PluginSecretNotSaved");
// Checking remove disables and empties the input, so a removal and a new secret cannot both be
// typed.
if(hasSecret){remove=new(){Content=Localization.Get("PluginRemoveSecret")};var box=remove;box.IsCheckedChanged+=(_,_)=>{input.IsEnabled=box.IsChecked!=true;if(!input.IsEnabled)input.Text="";};}}
// IsPicking is set before the await and reset in finally; each picked item is disposed, only local
// paths are accepted, and results are dropped whenever active() returns false.
if(mesh!=null)row.Children.Add(mesh.View);else if(s.Type==PluginSettingType.File){input.IsReadOnly=true;var error=Ui.Feedback("AppNegative");Ui.SetLine(error,null);var choose=Ui.Button(Localization.Get("ImportChooseFile"),async()=>{if(IsPicking||!active()||TopLevel.GetTopLevel(this)is not{} window)return;IsPicking=true;Ui.SetLine(error,null);try{foreach(var item in await window.StorageProvider.OpenFilePickerAsync(new(){Title=Localization.Get("ImportChooseFile")})){using(item)if(active()&&item.TryGetLocalPath() is{} path)input.Text=path;else if(active())Ui.SetLine(error,Localization.Get("PluginLocalFile"));}}catch(Exception){if(active())Ui.SetLine(error,Localization.Get("PluginLocalFile"));}finally{IsPicking=false;}});
var clear=Ui.Button(Localization.Get("PluginClearFile"),()=>input.Text="");row.Children.Add(input);row.Children.Add(Ui.Horizontal(8,choose,clear));row.Children.Add(error);}else row.Children.Add(input);if(remove!=null)row.Children.Add(remove);
fields.Add(new(s,input,Remove:remove,Date:mesh,MeshDate:date));}
// Secrets saved under names that are no longer Secret settings get a removal checkbox, in ordinal
// order.
if(oneTime)return;var current=plugin.Settings.Where(item=>item.Type==PluginSettingType.Secret).Select(item=>item.Name).ToHashSet(StringComparer.Ordinal);
foreach(var name in config.SavedSecrets.Where(name=>!current.Contains(name)).Order(StringComparer.Ordinal)){var row=new CheckBox{Content=Localization.Format("PluginRemoveOldSecret",name)};Children.Add(row);
fields.Add(new(new(name,name,PluginSettingType.Secret,false),Remove:row));}}
/// <summary>
/// On false, values and secrets may already hold entries from earlier fields, and the secret boxes
/// are left untouched.
/// </summary>
internal bool TryRead(bool oneTime,out Dictionary<string,object?>values,out Dictionary<string,char[]?>secrets,out string? invalidLabel){
values=new(StringComparer.Ordinal);secrets=new(StringComparer.Ordinal);invalidLabel=null;
foreach(var field in fields){var setting=field.Setting;var text=field.Date?.Text??field.Text?.Text??"";object? value=null;var valid=true;
switch(setting.Type){case PluginSettingType.Boolean:if(field.Include is null or{IsChecked:true})value=field.Switch!.IsChecked==true;break;
// Parsed with invariant culture: "42" gives 42L, while "4.2" marks the field invalid; empty text
// leaves no value.
case PluginSettingType.Integer:if(text.Length>0){if(long.TryParse(text,NumberStyles.Integer,CultureInfo.InvariantCulture,out var number))value=number;else valid=false;}break;
// Valid secrets are skipped here and collected in the second loop; text with a NUL, or an empty
// required secret in one-time mode, fails.
case PluginSettingType.Secret:if(!text.Contains('\0')&&(!oneTime||!setting.Required||text.Length>0))continue;valid=false;break;
default:if(field.MeshDate){if(field.Date!.Read(out var starts)==DateFieldRead.Invalid)valid=false;else if(starts is{} accepted)value=accepted.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);}else if(text.Length>0&&!text.Contains('\0'))value=text;break;}
// A missing value fails when the setting is required or text was typed but not accepted, such as
// text containing a NUL.
if(!valid||value==null&&(setting.Required||text.Length>0)){invalidLabel=field.Label;return false;}if(value!=null)values[setting.Name]=value;}
// A checked remove box maps the name to null; non-empty text maps it to a new char array; empty
// text leaves the name out.
foreach(var field in fields.Where(field=>field.Setting.Type==PluginSettingType.Secret)){if(field.Remove is{IsChecked:true})secrets[field.Setting.Name]=null;else if(field.Text?.Text is{Length:>0}text)secrets[field.Setting.Name]=text.ToCharArray();}ClearSecrets();return true;}
internal void ClearSecrets(){foreach(var field in fields)if(field.Setting.Type==PluginSettingType.Secret&&field.Text is{} box)box.Text="";}
/// <summary>
/// Label mirrors the constructor's label choice, minus the required marker.
/// </summary>
sealed record Field(PluginSetting Setting,TextBox? Text=null,ToggleSwitch? Switch=null,CheckBox? Include=null,CheckBox? Remove=null,DateField? Date=null,bool MeshDate=false){internal string Label=>MeshDate?Localization.Get("MeshStartDate"):Setting.Label;}}
