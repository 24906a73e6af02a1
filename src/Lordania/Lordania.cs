/*
 * Stores Lordania's own settings as JSON, connects other loaded MelonLoader mods to the shared
 * menu, key-binding and mod hubs through reflection, and times each mod's per-frame callbacks.
 * Preferences is validated whenever it is read or saved, and Save writes a temporary file and
 * keeps a backup. LegacyAdapters reads each foreign mod's fields for preference entries and key
 * dictionaries, and adds type-specific actions and window hooks. It keeps every registration token
 * so that Dispose can undo them in reverse order. Performance patches update-style methods with a
 * timestamp prefix and a finalizer, adds the elapsed ticks per mod under one shared lock, and
 * turns them into per-frame averages every half second.
 */
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;
using BeetleballMenus;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine;

namespace Lordania;

public sealed class Preferences{
	public bool MeasurePerformance{get;set;}
	/// <summary>
	/// Allow-lists that Validate checks Colour and Transparency against; unknown names fall back to
	/// the first entry.
	/// </summary>
	public static readonly string[]Colours={"Blue","Purple","Mint","Orange","Pink","Mono"};
	public static readonly string[]Modes={"Opaque","See-through","Solid buttons + outlined text","Outlines only"};
	public string Colour{get;set;}="Blue";
	public string Transparency{get;set;}="Opaque";
	public float BackgroundOpacity{get;set;}=0.70f;
	public string LastTab{get;set;}="Mods";
	public Dictionary<string,string>Overrides{get;set;}=new();

	/// <summary>
	/// Repairs values that deserialization can leave invalid. For example, an opacity of 1.4 clamps
	/// to 1, while NaN or infinity becomes 0.70. Null Overrides or LastTab from a JSON null are
	/// restored.
	/// </summary>
	public void Validate(){
		if(!Colours.Contains(Colour))Colour="Blue";
		if(!Modes.Contains(Transparency))Transparency="Opaque";
		BackgroundOpacity=float.IsFinite(BackgroundOpacity)?Math.Clamp(BackgroundOpacity,0f,1f):.70f;
		Overrides??=new();LastTab??="Mods";
	}
	public static Preferences Read(string path){
		// A missing file yields defaults. A file larger than 1<<20 bytes (1,048,576) is rejected
		// before it is read. A JSON literal null also yields defaults.
		if(!File.Exists(path))return new();if(new FileInfo(path).Length>1<<20)throw new InvalidDataException("Settings file is too large.");
		var settings=JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path))??new();settings.Validate();return settings;
	}
	public void Save(string path){
		// Validates first so invalid values are never written. The file is written to a .tmp
		// beside the target, the current file is copied to .bak, and the .tmp then replaces it.
		// The path must have a directory part, because GetDirectoryName is assumed non-null.
		Validate();Directory.CreateDirectory(Path.GetDirectoryName(path)!);var tmp=path+".tmp";
		File.WriteAllText(tmp,JsonSerializer.Serialize(this,new JsonSerializerOptions{WriteIndented=true}));
		if(File.Exists(path))File.Copy(path,path+".bak",true);
		File.Move(tmp,path,true);
	}
}
sealed class LegacyAdapters:IDisposable{
	const BindingFlags All=BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static;
	/// <summary>
	/// Tokens from every hub registration, kept so Dispose can unregister them.
	/// </summary>
	readonly Action<string>report;readonly List<IDisposable>tokens=new();
	public LegacyAdapters(Action<string>report){this.report=report;}
	/// <summary>
	/// A Type target reads static members; an object reads its own members. A field is tried first,
	/// and the property is tried when the field is absent or holds null. Returns null if neither is
	/// found.
	/// </summary>
	public static object?Read(object target,string name){
		var type=target as Type??target.GetType();var subject=target is Type?null:target;
		var value=type.GetField(name,All)?.GetValue(subject);if(value!=null)return value;
		var property=type.GetProperty(name,All);
		return property?.GetValue(subject);
	}
	/// <summary>
	/// Instance members only. A field is preferred; otherwise a property is used, and
	/// MissingMemberException is thrown if neither exists.
	/// </summary>
	public static void Write(object target,string name,object?value){
		var type=target.GetType();
		var field=type.GetField(name,All);
		if(field!=null){field.SetValue(target,value);return;}
		(type.GetProperty(name,All)??throw new MissingMemberException(type.Name,name)).SetValue(target,value);
	}
	/// <summary>
	/// Picks the first method with a matching name and parameter count, ignoring parameter types.
	/// Exceptions from the target reach callers wrapped in TargetInvocationException.
	/// </summary>
	public static object?Call(object target,string name,params object?[]args){
		var type=target as Type??target.GetType();
		var method=type.GetMethods(All).FirstOrDefault(m=>m.Name==name&&m.GetParameters().Length==args.Length)??throw new MissingMethodException(type.Name,name);
		return method.Invoke(target is Type?null:target,args);
	}
	/// <summary>
	/// Lordania's own Mod and the menu library's mods are skipped. When one mod fails, a
	/// placeholder menu is registered so it still appears, and the loop continues with the others.
	/// </summary>
	public void Discover(IEnumerable<MelonMod>mods){
		foreach(var mod in mods.Where(m=>m is not Mod&&m.GetType().Namespace!="BeetleballMenus")){
			try{Adapt(mod);}
			catch(Exception ex){report($"{mod.Info.Name}: adapter unavailable ({ex.GetBaseException().Message})");var id="unavailable."+mod.GetType().FullName;tokens.Add(MenuHub.Register(new MenuDefinition(id,mod.Info.Name,"").Add(MenuItem.Label("status",()=>"Loaded, but this build's adapter is unavailable. Use its original menu."))));}
		}
	}
	/// <summary>
	/// Only entries holding a KeyCode become bindings. The getter re-reads the live value each
	/// time, and the setter writes back, then saves all MelonPreferences.
	/// </summary>
	void AddKey(string id,string owner,string title,object entry){
		if(Read(entry,"Value") is not KeyCode)return;

		tokens.Add(BindingHub.Register(new ModBinding(id,owner,title,()=>KeyName((KeyCode)Read(entry,"Value")!),key=>{
			var value=key=="None"?KeyCode.None:ParseKey(key);
			Write(entry,"Value",value);MelonLoader.MelonPreferences.Save();
		}){PlainKeyOnly=true,ModifierInsensitive=true}));
	}
	/// <summary>
	/// Maps Unity names to the hub's names: Alpha5 becomes Digit5, Keypad5 becomes Numpad5, and
	/// KeypadEnter becomes NumpadEnter.
	/// </summary>
	static string KeyName(KeyCode key){
		var text=key.ToString();
		return text.StartsWith("Alpha")?$"Digit{text[5..]}":
			text.StartsWith("Keypad")?$"Numpad{text[6..]}":
			key==KeyCode.Return?"Enter":key==KeyCode.BackQuote?"Backquote":text;
	}
	/// <summary>
	/// Inverse of KeyName, case-insensitive. Unknown names make Enum.Parse throw, so the setter in
	/// AddKey fails before anything is written.
	/// </summary>
	static KeyCode ParseKey(string text){
		if(text.StartsWith("Digit"))text="Alpha"+text[5..];
		if(text.StartsWith("Numpad"))text="Keypad"+text[6..];
		if(text=="Enter")text="Return";
		return Enum.Parse<KeyCode>(text,true);
	}
	void Adapt(MelonMod mod){
		// The id is the lowercased full type name, so it stays the same across loads for the menu
		// and all its bindings.
		var type=mod.GetType();var id="legacy."+type.FullName!.ToLowerInvariant();
		var owner=mod.Info.Name.Replace("Beetleball ","").Replace("BeetleBall ","");
		owner=type.FullName switch{
			"BeetleballReplayMod.BeetleballReplayMod"=>"Replay","BeetleballGoalSpeedometer.SpeedometerMod"=>"Goal Speedometer",
			"BeetleballPracticeMod.PracticeMod"=>"Practice","BeetleballPracticeModLite.PracticeModLite"=>"Practice Lite",
			"ChatCommands.Main"=>"Commands","Quill.Main"=>"Quill",_=>owner};
		var definition=new ModDefinition(id,owner){Description=mod.Info.Version+" · "+mod.Info.Author};
		var menu=new MenuDefinition(id,owner,definition.Description);
		// Compared by reference, so an entry reachable through two fields or dictionaries
		// registers only once.
		var seen=new HashSet<object>(ReferenceEqualityComparer.Instance);
		foreach(var field in type.GetFields(All)){
			var value=field.GetValue(field.IsStatic?null:mod);if(value is null)continue;
			// In a dictionary, each value holding a KeyCode becomes a binding that uses the
			// dictionary key as its id suffix and title.
			if(value is IDictionary dictionary){
				foreach(DictionaryEntry entry in dictionary){
					if(entry.Value!=null&&Read(entry.Value,"Value") is KeyCode&&seen.Add(entry.Value))AddKey(id+"."+entry.Key,owner,entry.Key?.ToString()??"Key",entry.Value);
				}
			}else if(value.GetType().Name.StartsWith("MelonPreferences_Entry")&&seen.Add(value)){
				if(Read(value,"Value") is KeyCode)AddKey(id+"."+field.Name,owner,Nice(field.Name),value);
				else if(Read(value,"Value") is bool)menu.Add(MenuItem.Toggle(field.Name,Nice(field.Name),()=>(bool)Read(value,"Value")!,v=>{Write(value,"Value",v);MelonLoader.MelonPreferences.Save();}));
				else if(Read(value,"Value") is float){
					// Float entries are editable for this one type only. Input is parsed with the
					// invariant culture and non-finite numbers are rejected; after writing, the
					// mod's own ClampSettings and Save run. Floats of other mods are shown
					// read-only.
					if(type.FullName=="GoalSpeedImpact.GoalSpeedImpactMod")menu.Add(MenuItem.Text(field.Name,Nice(field.Name),()=>((float)Read(value,"Value")!).ToString("G",System.Globalization.CultureInfo.InvariantCulture),v=>{if(!float.TryParse(v,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var number)||!float.IsFinite(number))throw new ArgumentException("Enter a finite number.");Write(value,"Value",number);Call(mod,"ClampSettings");Call(mod,"Save");},160));
					else menu.Add(MenuItem.Label(field.Name,()=>Nice(field.Name)+": "+Read(value,"Value")));
				}
			}
		}
		if(type.FullName=="ChatCommands.Main")Commands(mod,id,menu);
		else if(type.FullName=="Quill.Main")Quill(mod,id,menu,definition);
		else if(type.FullName=="BeetleballTAS.TasMod"){
			StringDictionary(mod,Read(Read(mod,"Settings"),"Keys") as IDictionary,id,owner,"SaveSettings");
			// Toggles only when the window is hidden, so OpenWindow never closes it.
			definition.OpenWindow=()=>{if(Read(mod,"Visible") is not true)Call(mod,"ToggleMenu");};
			definition.WindowIsOpen=()=>Read(mod,"Visible")is true;
		}else if(type.FullName=="BeetleballReplayMod.BeetleballReplayMod"){
			// The browser object can be null until the mod creates it, and in that case opening
			// throws a readable error.
			definition.OpenWindow=()=>{var browser=Read(mod,"_browser")??throw new InvalidOperationException("Replay browser is not ready.");if(Read(browser,"Visible") is not true)Call(browser,"Toggle");};
			definition.WindowIsOpen=()=>Read(mod,"_browser")is{}browser&&Read(browser,"Visible") is true;
		}else if(type.Namespace=="BeetleballGoalSpeedometer"){definition.OpenWindow=()=>Call(mod,"SetStatsVisible",true);definition.WindowIsOpen=()=>Read(mod,"_showStats")is true;}
		else if(type.Name=="PracticeMod"||type.FullName?.Contains("PracticeModLite")==true){
			// Only methods the mod actually defines get buttons; Nice turns SaveState into "Save
			// State".
			foreach(var action in type.Name=="PracticeMod"?new[]{"SaveState","LoadState","SpawnBall"}:new[]{"SavePosition","ResetPosition","ExportDebugLogs"})
				if(type.GetMethod(action,All)!=null)menu.Add(MenuItem.Button(action,Nice(action),()=>Call(mod,action)));
			if(type.GetMethod("SetMenuVisible",All)!=null){definition.OpenWindow=()=>Call(mod,"SetMenuVisible",true);definition.WindowIsOpen=()=>Read(mod,"_showMenu")is true;}
			if(type.GetField("_status",All)!=null)menu.Add(MenuItem.Label("status",()=>Read(mod,"_status")?.ToString()??""));
		}
		else if(type.FullName=="RandomOpponentBots.RandomOpponentBotsMod")menu.Add(MenuItem.Button("spawn","Spawn an opponent",()=>Call(mod,"SpawnRandomOpponent")));
		else if(type.FullName=="PooTubeShorts.PooTubeShortsMod")menu.Add(MenuItem.Label("legacy",()=>"This build keeps its existing F10 settings window. Its browser-scrolling bind is edited there."));
		menu.Add(MenuItem.Label("integration",()=>"Keys exposed by this build appear in Keys. Fixed shortcuts require a mod update."));
		// The menu is registered before the definition that points to it through MenuId.
		tokens.Add(MenuHub.Register(menu));definition.MenuId=id;tokens.Add(ModHub.Register(definition));
	}
	/// <summary>
	/// Each string value becomes a binding that shows "None" when null. Setting one writes the
	/// string into the dictionary and calls the mod's named save method.
	/// </summary>
	void StringDictionary(object mod,IDictionary dict,string id,string owner,string save){
		if(dict==null)return;
		foreach(DictionaryEntry entry in dict){var key=entry.Key.ToString();tokens.Add(BindingHub.Register(new ModBinding(id+"."+key,owner,Nice(key),()=>dict[key]?.ToString()??"None",v=>{dict[key]=v;Call(mod,save);})));}
	}
	void Commands(object mod,string id,MenuDefinition menu){
		var settings=Read(mod,"Settings")!;
		// Moves a key of F5 to Alt+F5 once, copying the settings file to a backup first. Later
		// loads see Alt+F5 and skip this.
		if((Read(settings,"MenuKey")?.ToString()??"").Equals("F5",StringComparison.OrdinalIgnoreCase)){
			var path=Path.Combine(MelonEnvironment.UserDataDirectory,"ChatCommandsPlus","settings.json");
			if(File.Exists(path))File.Copy(path,path+".before-lordania.bak",true);
			SetPlusMenu(mod,settings,"chat","Alt+F5");Call(mod,"SaveSettings");report("Commands moved from F5 to Alt+F5; previous settings backed up.");
		}
		tokens.Add(BindingHub.Register(new ModBinding(id+".menu","Commands","Open menu",()=>Read(settings,"MenuKey")!.ToString()!,v=>{SetPlusMenu(mod,settings,"chat",v);Call(mod,"SaveSettings");})));
		// Command bindings are numbered in enumeration order, as in .command.0 and .command.1, so
		// the ids depend on the order of the list.
		if(Read(settings,"Bindings") is System.Collections.IEnumerable bindings){int i=0;foreach(var record in bindings){tokens.Add(BindingHub.Register(new ModBinding(id+".command."+i++,"Commands",Read(record,"Command")?.ToString()??"Command",()=>Read(record,"Key")?.ToString()??"None",v=>{Write(record,"Key",v);Call(mod,"SaveSettings");})));}}
		// Captured by both lambdas below, so the text field and the Run button share one value for
		// the life of the adapter.
		var text="dung 3";
		menu.Add(MenuItem.Text("command","Command",()=>text,v=>text=v,160));
		menu.Add(MenuItem.Button("run","Run command",()=>Call(mod,"ExecuteTextSilently",text)));
		menu.Add(MenuItem.Label("hint",()=>"Runs the existing local handler. Host a match first."));
		if(Read(mod,"commands") is IDictionary commands)foreach(DictionaryEntry entry in commands)menu.Add(MenuItem.Label("command."+entry.Key,()=>entry.Key+" · "+Read(entry.Value,"Description")));
	}
	void Quill(object mod,string id,MenuDefinition menu,ModDefinition definition){
		var settings=Read(mod,"settings")!;
		// The setter serializes the settings object with fields included and overwrites its JSON
		// file directly.
		tokens.Add(BindingHub.Register(new ModBinding(id+".menu","Quill","Open menu",()=>Read(settings,"MenuKey")!.ToString()!,v=>{SetPlusMenu(mod,settings,"quill",v);File.WriteAllText(Path.Combine(MelonEnvironment.UserDataDirectory,"QuillPlus","settings.json"),JsonSerializer.Serialize(settings,settings.GetType(),new JsonSerializerOptions{IncludeFields=true,WriteIndented=true}));})));
		var name="";var persistenceType=mod.GetType().Assembly.GetType("Quill.QuillPersistence")!;
		menu.Add(MenuItem.Text("name","Save name",()=>name,v=>name=v,80));
		menu.Add(MenuItem.Button("save","Save and equip current state",()=>Call(persistenceType,"CaptureToFile",name)));
		var path="";
		menu.Add(MenuItem.Text("file","Saved file path",()=>path,v=>path=v,1024));
		var stateFilesType=mod.GetType().Assembly.GetType("Quill.StateFiles")!;
		// Surrounding whitespace and quotes are trimmed, so a pasted quoted path still opens.
		menu.Add(MenuItem.Button("equip","Equip file",()=>{var state=Call(stateFilesType,"Open",path.Trim().Trim('"'))!;Call(persistenceType,"Equip",state);}));
		menu.Add(MenuItem.Button("folder","Copy saves folder",()=>GUIUtility.systemCopyBuffer=Read(persistenceType,"Folder")?.ToString()??""));
		definition.OpenWindow=()=>{var panel=Read(mod,"Panel")!;if(Read(panel,"Visible")is not true)Call(panel,"Toggle");Call(mod,"Refresh");};
		definition.WindowIsOpen=()=>Read(mod,"Panel")is{}panel&&Read(panel,"Visible")is true;
		menu.Add(MenuItem.Label("files",()=>"Open Quill's window to browse, import and equip saved files."));
	}
	/// <summary>
	/// Drops leading underscores, splits camel case and replaces underscores: _showStats becomes
	/// "show Stats", and menu_key becomes "menu key".
	/// </summary>
	static string Nice(string name)=>System.Text.RegularExpressions.Regex.Replace(name.TrimStart('_'),"([a-z])([A-Z])","$1 $2").Replace("_"," ");
	/// <summary>
	/// Keeps three copies of the menu key in step: the settings object, an optional menuEdit field,
	/// and a static MenuKeys dictionary found by scanning loaded assemblies.
	/// </summary>
	static void SetPlusMenu(object mod,object settings,string owner,string key){
		Write(settings,"MenuKey",key);if(mod.GetType().GetField("menuEdit",All)!=null)Write(mod,"menuEdit",key);
		var input=AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetType("ChatCommands.PlusInput")).FirstOrDefault(t=>t!=null);
		if(input is not null&&Read(input,"MenuKeys") is IDictionary keys)keys[owner]=key;
	}
	/// <summary>
	/// Disposes in reverse order of registration, so bindings go before the menus and definitions
	/// registered after them.
	/// </summary>
	public void Dispose(){foreach(var token in tokens.AsEnumerable().Reverse())token.Dispose();tokens.Clear();}
}
sealed class Performance:IDisposable{
	readonly Harmony harmony=new("landavan.lordania.performance");
	/// <summary>
	/// Guards the static owners map and totals, which the static patch callbacks share with Frame
	/// and Dispose.
	/// </summary>
	static readonly object gate=new();
	static readonly TimingTotals totals=new();
	static readonly Dictionary<MethodBase,string>owners=new();
	/// <summary>
	/// Per mod: average milliseconds per frame over the last window and the call count.
	/// </summary>
	public readonly Dictionary<string,(double Milliseconds,long Samples)>Snapshot=new();
	public readonly HashSet<string>Supported=new();
	long windowStart;int frames;
	public bool Enabled{get;private set;}
	public int HookCount{get;private set;}
	/// <summary>
	/// Calls Dispose first so a second Enable starts without earlier patches. It skips callbacks
	/// that are inherited from MelonMod, have no body, or are already claimed, and releases the
	/// claim if patching fails.
	/// </summary>
	public void Enable(IEnumerable<MelonMod>mods){
		Dispose();Enabled=true;windowStart=System.Diagnostics.Stopwatch.GetTimestamp();frames=0;
		foreach(var mod in mods){
			foreach(var name in new[]{"OnUpdate","OnLateUpdate","OnFixedUpdate","OnGUI"}){
				var method=mod.GetType().GetMethod(name,BindingFlags.Public|BindingFlags.Instance);
				if(method==null||method.DeclaringType==typeof(MelonMod)||method.GetMethodBody()==null)continue;
				lock(gate){if(owners.ContainsKey(method))continue;owners[method]=mod.Info.Name;}
				try{
					harmony.Patch(method,prefix:new HarmonyMethod(typeof(Performance),nameof(Begin)),finalizer:new HarmonyMethod(typeof(Performance),nameof(End)));
					HookCount++;Supported.Add(mod.Info.Name);
				}catch{lock(gate)owners.Remove(method);}
			}
		}
	}
	static void Begin(out long __state)=>__state=System.Diagnostics.Stopwatch.GetTimestamp();
	/// <summary>
	/// A finalizer runs even when the original method throws. Returning __exception unchanged lets
	/// it propagate as before. Methods missing from owners are ignored.
	/// </summary>
	static Exception?End(MethodBase __originalMethod,long __state,Exception?__exception){
		var elapsed=System.Diagnostics.Stopwatch.GetTimestamp()-__state;
		lock(gate)if(owners.TryGetValue(__originalMethod,out var owner))totals.Add(owner,elapsed);
		return __exception;
	}
	public void Frame(){
		if(!Enabled)return;
		frames++;
		// Snapshots refresh only once at least half a second has passed since windowStart.
		if((System.Diagnostics.Stopwatch.GetTimestamp()-windowStart)/(double)System.Diagnostics.Stopwatch.Frequency<.5)return;
		// Drained totals are divided by the frames in the window, so 12 ms over 30 frames reads
		// 0.4 ms. Math.Max guards against zero frames.
		lock(gate){Snapshot.Clear();foreach(var pair in totals.Drain(System.Diagnostics.Stopwatch.Frequency))Snapshot[pair.Key]=(pair.Value.milliseconds/Math.Max(1,frames),pair.Value.calls);}
		frames=0;windowStart=System.Diagnostics.Stopwatch.GetTimestamp();
	}
	/// <summary>
	/// Removes every patch made under this Harmony id and discards pending totals, so a later
	/// Enable starts from zero.
	/// </summary>
	public void Dispose(){Enabled=false;harmony.UnpatchSelf();lock(gate){owners.Clear();totals.Drain(System.Diagnostics.Stopwatch.Frequency);}Snapshot.Clear();HookCount=0;Supported.Clear();}
}
