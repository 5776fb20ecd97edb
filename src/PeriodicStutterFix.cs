/*
 * Installs Harmony patches on game methods and on other plugins' methods, the latter only when
 * BepInEx reports those plugins loaded at exact versions. Most patches are gated by a config entry
 * that is read at call time, so switching it off sends calls back down the original path.
 * Transpilers swap one expected call for a static method with the same stack shape, and they check
 * how many matches they found. Prefixes return false to skip work. Static state ties the callbacks
 * together: config entries, a lock-guarded cache of failed assembly lookups that assembly loads
 * and file events clear, external container lists pruned by reference, and public counters.
 * OnDestroy unhooks the assembly-load event, disposes the file watcher and removes this Harmony
 * id's patches.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

/// <summary>
/// Soft dependencies make BepInEx load these plugins first when they are installed, so their
/// PluginInfos entries and static fields exist when Awake and the install methods look them up;
/// none are required.
/// </summary>
[BepInDependency("local.valheim.serversidemapreborn",BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("sighsorry.Homestead",BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("blacks7ar.MagicRevamp",BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Azumatt.Recycle_N_Reclaim",BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("uk.co.oliapps.valheim.noraindamage",BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Azumatt.AzuCraftyBoxes",BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("sighsorry.TouchGrass",BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Therzie.Wizardry",BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("blacks7ar.RenegadeVikings",BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Ygg.BetterRiding",BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("sighsorry.BossRules",BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("TastyChickenLegs.AutomaticFuel",BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin("local.profile.periodicstutterfix","Periodic Stutter Fix","1.7.3")]
public class PeriodicStutterFix:BaseUnityPlugin{
 /// <summary>
 /// Lock shared by Before, After and Clear, because assembly resolution and FileSystemWatcher
 /// callbacks can run on threads other than the one running Awake.
 /// </summary>
 static readonly object gate=new object();
 /// <summary>
 /// Keys of the form "assembly full name|directory" whose resolve attempt failed; Before answers
 /// these from the set instead of running the original lookup again.
 /// </summary>
 static readonly HashSet<string> missing=new HashSet<string>();
 static ConfigEntry<bool> cacheEnabled,ridingEnabled,containerCleanup,keyboardVibration,blueprintPolling,optionalBridge;
 static FieldInfo blueprintWatcher,blueprintFault;
 /// <summary>
 /// Realtime timestamp before which blueprint Ensure calls are skipped; 0 lets the next call
 /// through.
 /// </summary>
 static float nextBlueprintEnsure;
 /// <summary>
 /// Marked volatile because file-watcher threads write it while main-thread prefixes read it; every
 /// shown write sets it to true.
 /// </summary>
 static volatile bool dataForgePresent;
 /// <summary>
 /// When file monitoring could not start, Before and After bypass the cache entirely, since later
 /// file changes would go unnoticed.
 /// </summary>
 static bool monitorFailed;
 static ConfigEntry<bool> skipIdleSummonScans,skipZeroRainWork,quietRecipeMisses,skipUnusedFoodEnumeration;
 static ConfigEntry<bool> guardKinematicFloaters;
 static ConfigEntry<KeyboardShortcut> unsummonKey;
 static ConfigEntry<float> maxRainDamage;
 /// <summary>
 /// One shared list returned whenever a summon scan is skipped; it stays empty only while callers
 /// merely read it.
 /// </summary>
 static readonly List<Character> emptyCharacters=new List<Character>();
 /// <summary>
 /// Public counters, incremented without locking on whichever thread runs the callback.
 /// </summary>
 public static int SkippedFoodEnumerations{get;private set;}
 public static int SkippedKinematicWrites{get;private set;}
 public static int SkippedSummonScans{get;private set;}
 public static int SkippedRainChecks{get;private set;}
 public static int SuppressedRecipeMessages{get;private set;}
 public static bool BlueprintPollingApplied{get;private set;}
 public static bool OptionalBridgeApplied{get;private set;}
 public static int SkippedBlueprintPolls{get;private set;}
 public static int SkippedMissingBridgeLookups{get;private set;}
 public static int ReleasedContainerReferences{get;private set;}
 public static int SkippedKeyboardVibrations{get;private set;}
 public static int RegistryCount{get{return containerRegistries.Count;}}
 public static int RepairedMaterialBlocks{get;private set;}
 public static bool RidingPatchApplied{get;private set;}
 /// <summary>
 /// Lists owned by other plugins that hold Container references; ReleaseContainer removes entries
 /// from these same list objects.
 /// </summary>
 static readonly List<IList> containerRegistries=new List<IList>();
 /// <summary>
 /// Gives static Harmony callbacks access to the instance Logger.
 /// </summary>
 static PeriodicStutterFix self;
 FileSystemWatcher watcher;
 Harmony harmony;
 static ConfigEntry<bool> optimizeFuelSearch;
 public static int OptimizedFuelSearches{get;private set;}
 /// <summary>
 /// The plugin's own list object, captured once and read live on every search.
 /// </summary>
 static IList fuelSearchContainers;
 /// <summary>
 /// Delegates bound once through reflection, so each search calls Container.CheckAccess and
 /// Container.Load directly rather than through MethodInfo.Invoke.
 /// </summary>
 static Func<Container,long,bool> fuelContainerAccess;
 static Func<Container,bool> fuelContainerLoad;
 static ConfigEntry<bool> fixWizardryEffects;
 static bool wizardrySupported;
 public static int RepairedSoundNetworkViews{get;private set;}
 public static int PreventedNestedSoundViews{get;private set;}
 static readonly HashSet<string> WizardrySounds=new HashSet<string>{"sfx_summonsurtling_cast_TW","sfx_summonsurtling_prespawn_TW","sfx_surtling_pet_TW","sfx_summonsurtling_spawn_TW"};
 /// <summary>
 /// Resolved at type load; if it is null, InstallNetworkEffectFix installs neither network patch.
 /// </summary>
 static readonly FieldInfo timedView=AccessTools.Field(typeof(TimedDestruction),"m_nview");
 /// <summary>
 /// Order matters here: each config entry is bound before any patch whose callback reads it can
 /// run, and the Harmony instance exists before its first use.
 /// </summary>
 void Awake(){
  self=this;
  cacheEnabled=Config.Bind("Optimizations","Enable DataForge Cache",true,"Cache unsuccessful optional DataForge assembly lookups. Installing or loading an assembly invalidates the cache.");
  ridingEnabled=Config.Bind("Optimizations","Enable Better Riding Optimization",true,"Use Valheim's live character registry for Better Riding 1.0.3 dragon tracking. Keeps bonding rules and map pins.");
  harmony=new Harmony("local.profile.periodicstutterfix");
  containerCleanup=Config.Bind("Optimizations","Enable Container Registry Cleanup",true,"Remove only unloaded Container references from AutomaticFuel registry. Keeps inventories and access checks unchanged.");
  keyboardVibration=Config.Bind("Optimizations","Skip Keyboard UI Vibration Objects",true,"Do not instantiate controller-only UI vibration sound objects for mouse/keyboard input. Normal UI/world sound and active controller/touch feedback remain unchanged.");
  // Registers the automatic-fuel container list for lifetime cleanup at any version of that
  // plugin; the fuel search patch below requires one exact version.
  RegisterContainerList("TastyChickenLegs.AutomaticFuel","AutomaticFuel.Patches.Configs","ContainerList");
  // The postfix on every Container.Awake attaches the lifetime tracker.
  harmony.Patch(AccessTools.Method(typeof(Container),"Awake"),postfix:new HarmonyMethod(typeof(PeriodicStutterFix),"TrackContainerLifetime"));
  harmony.Patch(AccessTools.Method(typeof(GamepadRumble),"PlayGlobalSelectVibration"),prefix:new HarmonyMethod(typeof(PeriodicStutterFix),"AllowGlobalSelectVibration"));
  // The three-argument overload whose last parameter is out Assembly; the Before prefix can fill
  // that out value and skip the original.
  MethodInfo target=typeof(BepInEx.Utility).GetMethod("TryResolveDllAssembly",new Type[]{typeof(System.Reflection.AssemblyName),typeof(string),typeof(Assembly).MakeByRefType()});
  harmony.Patch(target,new HarmonyMethod(typeof(PeriodicStutterFix),"Before"),new HarmonyMethod(typeof(PeriodicStutterFix),"After"));
  // Any assembly load clears the failure cache, because a newly loaded assembly can change what
  // the lookup finds.
  AppDomain.CurrentDomain.AssemblyLoad+=Loaded;
  InstallMeasuredOptimizations();
  InstallCombatRainOptimizations();
  InstallAdditionalOptimizations();
  InstallNetworkEffectFix();
  InstallFuelSearchOptimization();
  ProfileNetworkRepairs.Install(this,harmony);
  // Watches the whole plugin tree for the named DLL. Creation, change, deletion and rename each
  // mark the assembly as possibly present and clear the cache, which resumes the original lookups.
  try{watcher=new FileSystemWatcher(Paths.PluginPath,"DataForge.dll");watcher.IncludeSubdirectories=true;watcher.Created+=Changed;watcher.Changed+=Changed;watcher.Deleted+=Changed;watcher.Renamed+=Renamed;watcher.EnableRaisingEvents=true;}
  catch(Exception e){monitorFailed=true;Logger.LogWarning("DataForge cache disabled because file monitoring failed: "+e.Message);}
  PluginInfo info;
  if(BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("Ygg.BetterRiding",out info)){
   if(info.Metadata.Version==new Version(1,0,3)){
    try{
     // Passing throwOnError true sends a missing tracker type into the catch below instead of
     // patching a null method.
     Type trackerType=info.Instance.GetType().Assembly.GetType("BetterRiding.Behaviour.BondedDragonMapTracker",true);
     harmony.Patch(AccessTools.Method(trackerType,"UpdateLoadedDragons"),transpiler:new HarmonyMethod(typeof(PeriodicStutterFix),"OptimizeCharacterLookup"));
    }catch(Exception e){Logger.LogWarning("Better Riding optimization was not applied: "+e.Message);}
   }else Logger.LogWarning("Better Riding optimization skipped for untested version "+info.Metadata.Version);
  }
  // The nested type is looked up as non-public; if it is missing, both lookups below yield null
  // and the guard is skipped.
  Type material=typeof(MaterialMan).GetNestedType("PropertyContainer",BindingFlags.NonPublic);
  MethodInfo materialUpdate=material==null?null:AccessTools.Method(material,"UpdateBlock");
  FieldInfo materialBlock=material==null?null:AccessTools.Field(material,"m_propertyBlock");
  // The prefix writes this field through a by-ref parameter of type MaterialPropertyBlock, so it
  // is patched only when the field exists with exactly that type.
  if(materialUpdate!=null && materialBlock!=null && materialBlock.FieldType==typeof(MaterialPropertyBlock)){
   harmony.Patch(materialUpdate,prefix:new HarmonyMethod(typeof(PeriodicStutterFix),"EnsureMaterialBlock"));
   Logger.LogInfo("MaterialMan missing property-block initialization guard ready.");
  }else Logger.LogWarning("MaterialMan guard skipped: unsupported layout.");
  // RidingPatchApplied is only true if Harmony ran OptimizeCharacterLookup during the Patch call
  // above and that transpiler found its single match.
  Logger.LogInfo("DataForge lookup cache ready; Better Riding registry optimization applied="+RidingPatchApplied+". Gameplay rules unchanged.");
 }
 /// <summary>
 /// Returns without patching unless the plugin is loaded at exactly the listed version.
 /// </summary>
 void InstallFuelSearchOptimization(){
  optimizeFuelSearch=Config.Bind("Optimizations","Optimize Automatic Fuel Container Search",true,"AutomaticFuel 1.6.1: check range before component lookups, remove LINQ iterator/closure allocation and a faction-area query whose two branches do the same work. Keep order, range, access/ward checks and Container.Load calls. No inventory or network state is cached.");
  PluginInfo info;
  if(!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("TastyChickenLegs.AutomaticFuel",out info)||info.Metadata.Version!=new Version(1,6,1))return;
  Assembly assembly=info.Instance.GetType().Assembly;
  // The static field is read once; later searches see additions and removals in this list object
  // but would not see a different list assigned to the field.
  fuelSearchContainers=AccessTools.Field(assembly.GetType("AutomaticFuel.Patches.Configs",true),"ContainerList").GetValue(null) as IList;
  if(fuelSearchContainers==null)throw new MissingFieldException("AutomaticFuel.Patches.Configs.ContainerList");
  fuelContainerAccess=(Func<Container,long,bool>)Delegate.CreateDelegate(typeof(Func<Container,long,bool>),AccessTools.Method(typeof(Container),"CheckAccess",new Type[]{typeof(long)}));
  fuelContainerLoad=(Func<Container,bool>)Delegate.CreateDelegate(typeof(Func<Container,bool>),AccessTools.Method(typeof(Container),"Load",Type.EmptyTypes));
  MethodInfo target=AccessTools.Method(assembly.GetType("AutomaticFuel.TastyUtils",true),"GetNearbyContainers",new Type[]{typeof(Vector3),typeof(float)});
  harmony.Patch(target,prefix:new HarmonyMethod(typeof(PeriodicStutterFix),"FindFuelContainers"));
 }
 /// <summary>
 /// Replaces the original search entirely: returning false skips it and __result gets a fresh list
 /// on every call. With no local player the result is an empty list and the counter still
 /// increments. Accepted containers keep the registry's order.
 /// </summary>
 public static bool FindFuelContainers(Vector3 center,float range,ref List<Container> __result){
  if(!optimizeFuelSearch.Value)return true;
  var results=new List<Container>();
  Player player=Player.m_localPlayer;
  if(player!=null){
   long playerId=player.GetPlayerID();
   for(int index=0;index<fuelSearchContainers.Count;index++){
    var container=fuelSearchContainers[index] as Container;
    // Container is a Unity object, so == null is also true for destroyed containers, which are
    // skipped.
    if(container==null || container.transform==null)continue;
    Vector3 position=container.transform.position;
    // A range of 0 or less disables the distance test. With range 10, a container exactly 10 units
    // away is excluded, because the test is >=.
    if(range>0f && Vector3.Distance(center,position)>=range)continue;
    // The cheap distance test runs first, so component lookups and access checks run only for
    // containers in range. These checks short-circuit left to right, and a container is kept only
    // if it passes the piece, inventory, player access and ward-area checks.
    if(container.GetComponentInParent<Piece>()==null || container.GetInventory()==null || !fuelContainerAccess(container,playerId) || !PrivateArea.CheckAccess(position,0f,false,false))continue;
    // Load runs on each accepted container before it is added, so every returned container has
    // been loaded.
    fuelContainerLoad(container);
    results.Add(container);
   }
  }
  OptimizedFuelSearches++;
  __result=results;
  return false;
 }
 /// <summary>
 /// Decides at startup whether the optional bridge assembly is present, either loaded already or
 /// present as a file, and patches the blueprint watcher and bridge lookup at the accepted
 /// versions.
 /// </summary>
 void InstallMeasuredOptimizations(){
  blueprintPolling=Config.Bind("Optimizations","Throttle Blueprint Directory Checks",true,"Check Homestead's healthy blueprint directory once per second instead of every rendered frame. File change callbacks still run every frame. Reconnect errors and initial setup keep their original behavior.");
  optionalBridge=Config.Bind("Optimizations","Skip Missing DataForge Bridge Lookups",true,"Skip BossRules optional DataForge API discovery only while DataForge is absent. Assembly loads or a DataForge.dll filesystem event re-enable original discovery. Does not change boss rules.");
  foreach(Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())if(assembly.GetName().Name=="DataForge")dataForgePresent=true;
  try{
   // One matching file is enough to mark the assembly present.
   foreach(string path in Directory.EnumerateFiles(BepInEx.Paths.PluginPath,"DataForge.dll",SearchOption.AllDirectories)){
    dataForgePresent=true;break;
   }
  }catch{dataForgePresent=true;}
  PluginInfo info;
  if(BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("sighsorry.Homestead",out info) && (info.Metadata.Version==new Version(1,3,5)||info.Metadata.Version==new Version(1,3,7))){
   Type watcherType=info.Instance.GetType().Assembly.GetType("Homestead.ZoneBlueprintDirectoryWatcher");
   blueprintWatcher=AccessTools.Field(watcherType,"_watcher");
   blueprintFault=AccessTools.Field(watcherType,"_watcherFaulted");
   // The Ensure prefix reads both static fields on every call, so it is installed only when both
   // resolved.
   if(blueprintWatcher!=null && blueprintFault!=null){
    harmony.Patch(AccessTools.Method(watcherType,"Ensure"),prefix:new HarmonyMethod(typeof(PeriodicStutterFix),"AllowBlueprintEnsure"));
    // After a Reset, the schedule returns to zero so the next Ensure call runs at once.
    harmony.Patch(AccessTools.Method(watcherType,"Reset"),postfix:new HarmonyMethod(typeof(PeriodicStutterFix),"ResetBlueprintSchedule"));
    BlueprintPollingApplied=true;
   }
  }
  if(BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("sighsorry.BossRules",out info) && info.Metadata.Version==new Version(1,1,8)){
   Type bridge=info.Instance.GetType().Assembly.GetType("BossRules.DataForgeStatusEffectBridge");
   harmony.Patch(AccessTools.Method(bridge,"TryResolveAndSubscribe"),prefix:new HarmonyMethod(typeof(PeriodicStutterFix),"AllowOptionalBridgeLookup"));
   OptionalBridgeApplied=true;
  }
  Logger.LogInfo("Measured optimizations ready: blueprint polling="+BlueprintPollingApplied+", optional bridge="+OptionalBridgeApplied);
 }
 /// <summary>
 /// Each of the three patches applies only at its exact plugin version; no try/catch wraps them
 /// here.
 /// </summary>
 void InstallCombatRainOptimizations(){
  skipIdleSummonScans=Config.Bind("Optimizations","Skip Idle Summon Dismiss Scans",true,"MagicRevamp 1.5.1: scan characters for dismissing summons only when the existing unsummon shortcut is pressed. Spell cycling is unchanged.");
  skipZeroRainWork=Config.Bind("Optimizations","Skip Disabled Rain Decay Work",true,"No Rain Damage 1.3.1: skip rain-decay-only checks when Max Damage is zero. Rain visuals, structural support, snow, fire and other damage remain unchanged.");
  quietRecipeMisses=Config.Bind("Optimizations","Suppress Repeated Recipe Miss Debug Logs",true,"Suppress only Recycle N Reclaim's repeated missing-recipe debug messages. Recipe analysis, UI explanations, warnings and errors remain active.");
  PluginInfo info;
  if(BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("blacks7ar.MagicRevamp",out info) && info.Metadata.Version==new Version(1,5,1)){
   Type type=info.Instance.GetType();
   // Stores the other plugin's own config entry object, so its user-set shortcut is read live on
   // every frame.
   unsummonKey=(ConfigEntry<KeyboardShortcut>)AccessTools.Field(type,"_unSummonKey").GetValue(null);
   harmony.Patch(AccessTools.Method(type,"Update"),transpiler:new HarmonyMethod(typeof(PeriodicStutterFix),"GateSummonEnumeration"));
  }
  if(BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("uk.co.oliapps.valheim.noraindamage",out info) && info.Metadata.Version==new Version(1,3,1)){
   Type type=info.Instance.GetType();
   // The other plugin's config entry is kept so the gate can check its current value on every
   // call.
   maxRainDamage=(ConfigEntry<float>)AccessTools.Field(type,"maxRainDamagePercentage").GetValue(null);
   harmony.Patch(AccessTools.Method(type,"Prefix"),transpiler:new HarmonyMethod(typeof(PeriodicStutterFix),"GateRainDecay"));
  }
  if(BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("Azumatt.Recycle_N_Reclaim",out info) && info.Metadata.Version==new Version(1,4,5)){
   Type type=info.Instance.GetType().Assembly.GetType("Recycle_N_Reclaim.GamePatches.Recycling.Reclaimer",true);
   harmony.Patch(AccessTools.Method(type,"TryFindRecipeForItem"),transpiler:new HarmonyMethod(typeof(PeriodicStutterFix),"QuietMissingRecipeLog"));
  }
 }
 /// <summary>
 /// Each patch is wrapped in try/catch, so a missing type or a transpiler count check that throws
 /// ends in a warning without stopping the other patch.
 /// </summary>
 void InstallAdditionalOptimizations(){
  skipUnusedFoodEnumeration=Config.Bind("Optimizations","Skip Unused Renegade Food Enumeration",true,"RenegadeVikings 1.4.2: skip the unused food filter inside nearby-container discovery. Actual food selection, feeding, container search order, range and frequency remain unchanged.");
  guardKinematicFloaters=Config.Bind("Optimizations","Guard Kinematic Magic Item Physics",true,"MagicRevamp 1.5.1: avoid unsupported velocity writes and forces on kinematic floating items. Dynamic item physics, visual bobbing and terrain/height positioning remain unchanged.");
  PluginInfo info;
  if(BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("blacks7ar.RenegadeVikings",out info)&&info.Metadata.Version==new Version(1,4,2)){
   try{
    Type helper=info.Instance.GetType().Assembly.GetType("RenegadeVikings.Utilities.Helper",true);
    harmony.Patch(AccessTools.Method(helper,"GetNearbyContainers"),transpiler:new HarmonyMethod(typeof(PeriodicStutterFix),"RemoveUnusedFoodFilter"));
    Logger.LogInfo("RenegadeVikings unused container-food enumeration optimization ready.");
   }catch(Exception e){Logger.LogWarning("RenegadeVikings optimization skipped: "+e.Message);}
  }
  if(BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("blacks7ar.MagicRevamp",out info)&&info.Metadata.Version==new Version(1,5,1)){
   try{
    Type floater=info.Instance.GetType().Assembly.GetType("MagicRevamp.Functions.CustomFloater",true);
    harmony.Patch(AccessTools.Method(floater,"FixedUpdate"),transpiler:new HarmonyMethod(typeof(PeriodicStutterFix),"GuardFloaterPhysics"));
    harmony.Patch(AccessTools.Method(floater,"TerrainCheck"),transpiler:new HarmonyMethod(typeof(PeriodicStutterFix),"GuardFloaterTerrainVelocity"));
    Logger.LogInfo("MagicRevamp kinematic item physics guards ready.");
   }catch(Exception e){Logger.LogWarning("MagicRevamp floater guards skipped: "+e.Message);}
  }
 }
 /// <summary>
 /// Retargets the one Enumerable.Where&lt;ItemData&gt;(source, Func&lt;ItemData,bool&gt;) call to
 /// UnusedFoodFilter, which has the same parameters and return type, so the stack is unchanged. The
 /// parameter check excludes the indexed Where overload. Any count other than one throws, and the
 /// patch is not applied.
 /// </summary>
 public static IEnumerable<CodeInstruction> RemoveUnusedFoodFilter(IEnumerable<CodeInstruction> instructions){
  var code=new List<CodeInstruction>(instructions);int replaced=0;
  foreach(var instruction in code){
   MethodInfo method=instruction.operand as MethodInfo;
   if(instruction.opcode==OpCodes.Call&&method!=null&&method.DeclaringType==typeof(System.Linq.Enumerable)&&method.Name=="Where"&&method.IsGenericMethod&&method.GetGenericArguments()[0]==typeof(ItemDrop.ItemData)&&method.GetParameters().Length==2&&method.GetParameters()[1].ParameterType==typeof(Func<ItemDrop.ItemData,bool>)){
    instruction.operand=AccessTools.Method(typeof(PeriodicStutterFix),"UnusedFoodFilter");replaced++;
   }
  }
  if(replaced!=1)throw new InvalidOperationException("Expected exactly one unused food Where filter, found "+replaced);
  return code;
 }
 /// <summary>
 /// When the option is on, the caller gets an empty sequence and the predicate never runs; when it
 /// is off, this behaves exactly as the replaced Where call.
 /// </summary>
 public static IEnumerable<ItemDrop.ItemData> UnusedFoodFilter(IEnumerable<ItemDrop.ItemData> source,Func<ItemDrop.ItemData,bool> predicate){
  if(!skipUnusedFoodEnumeration.Value)return System.Linq.Enumerable.Where(source,predicate);
  SkippedFoodEnumerations++;
  return System.Linq.Enumerable.Empty<ItemDrop.ItemData>();
 }
 /// <summary>
 /// FixedUpdate is expected to contain exactly two linearVelocity writes, one angularVelocity write
 /// and one AddForce(Vector3, ForceMode) call.
 /// </summary>
 public static IEnumerable<CodeInstruction> GuardFloaterPhysics(IEnumerable<CodeInstruction> instructions){
  return ReplaceFloaterPhysics(instructions,2,1,1);
 }
 /// <summary>
 /// TerrainCheck is expected to contain exactly one linearVelocity write, with no angular write and
 /// no force.
 /// </summary>
 public static IEnumerable<CodeInstruction> GuardFloaterTerrainVelocity(IEnumerable<CodeInstruction> instructions){
  return ReplaceFloaterPhysics(instructions,1,0,0);
 }
 /// <summary>
 /// Matches both call and callvirt, then emits a static call. The instance receiver already on the
 /// stack becomes the wrapper's first argument, so argument order is kept. If any count differs
 /// from its expectation, the method throws with the counts in the order linear, angular, force.
 /// </summary>
 static IEnumerable<CodeInstruction> ReplaceFloaterPhysics(IEnumerable<CodeInstruction> instructions,int expectedLinear,int expectedAngular,int expectedForce){
  var code=new List<CodeInstruction>(instructions);int linear=0,angular=0,force=0;
  // If this Unity build lacks the property, the setter resolves to null, nothing matches it, and
  // the count check throws.
  MethodInfo setLinear=AccessTools.PropertySetter(typeof(Rigidbody),"linearVelocity");
  MethodInfo setAngular=AccessTools.PropertySetter(typeof(Rigidbody),"angularVelocity");
  MethodInfo addForce=AccessTools.Method(typeof(Rigidbody),"AddForce",new Type[]{typeof(Vector3),typeof(ForceMode)});
  foreach(var instruction in code){
   if(instruction.opcode!=OpCodes.Call&&instruction.opcode!=OpCodes.Callvirt)continue;
   string replacement=null;
   if(Equals(instruction.operand,setLinear)){replacement="SetFloaterLinearVelocity";linear++;}
   else if(Equals(instruction.operand,setAngular)){replacement="SetFloaterAngularVelocity";angular++;}
   else if(Equals(instruction.operand,addForce)){replacement="AddFloaterForce";force++;}
   if(replacement!=null){instruction.opcode=OpCodes.Call;instruction.operand=AccessTools.Method(typeof(PeriodicStutterFix),replacement);}
  }
  if(linear!=expectedLinear||angular!=expectedAngular||force!=expectedForce)throw new InvalidOperationException("Floater call layout changed: "+linear+","+angular+","+force);
  return code;
 }
 /// <summary>
 /// Returns true, meaning skip, only when the guard is on and the body is non-null and kinematic; a
 /// null body goes through to the real call unchanged.
 /// </summary>
 static bool UnsupportedKinematicWrite(Rigidbody body){
  if(!guardKinematicFloaters.Value||body==null||!body.isKinematic)return false;
  SkippedKinematicWrites++;return true;
 }
 public static void SetFloaterLinearVelocity(Rigidbody body,Vector3 velocity){if(!UnsupportedKinematicWrite(body))body.linearVelocity=velocity;}
 public static void SetFloaterAngularVelocity(Rigidbody body,Vector3 velocity){if(!UnsupportedKinematicWrite(body))body.angularVelocity=velocity;}
 public static void AddFloaterForce(Rigidbody body,Vector3 force,ForceMode mode){if(!UnsupportedKinematicWrite(body))body.AddForce(force,mode);}
 /// <summary>
 /// Requires exactly one call to the source method; other counts throw, and the patch is not
 /// applied. Call and callvirt both become a static call, and an instance receiver becomes the
 /// replacement's first argument.
 /// </summary>
 static IEnumerable<CodeInstruction> ReplaceOne(IEnumerable<CodeInstruction> code,MethodInfo from,MethodInfo to){
  var list=new List<CodeInstruction>(code);int count=0;
  foreach(var instruction in list)if ((instruction.opcode==OpCodes.Call||instruction.opcode==OpCodes.Callvirt)&&Equals(instruction.operand,from)){instruction.opcode=OpCodes.Call;instruction.operand=to;count++;}
  if(count!=1)throw new InvalidOperationException("Scoped optimization expected one call to "+from+", found "+count);
  return list;
 }
 /// <summary>
 /// The shortcut check happens inside CharactersForDismiss, so the scan gets a populated list only
 /// on frames where the shortcut reports down.
 /// </summary>
 public static IEnumerable<CodeInstruction> GateSummonEnumeration(IEnumerable<CodeInstruction> code){
  return ReplaceOne(code,AccessTools.Method(typeof(Character),"GetAllCharacters"),AccessTools.Method(typeof(PeriodicStutterFix),"CharactersForDismiss"));
 }
 /// <summary>
 /// Returns the live registry when the option is off or the unsummon shortcut reports down; on
 /// other frames the dismiss loop iterates the shared empty list.
 /// </summary>
 public static List<Character> CharactersForDismiss(){
  if(!skipIdleSummonScans.Value || unsummonKey.Value.IsDown())return Character.GetAllCharacters();
  SkippedSummonScans++;return emptyCharacters;
 }
 /// <summary>
 /// The instance call piece.IsWet() becomes RainDecayNeedsWetCheck(piece), with the piece as its
 /// argument.
 /// </summary>
 public static IEnumerable<CodeInstruction> GateRainDecay(IEnumerable<CodeInstruction> code){
  return ReplaceOne(code,AccessTools.Method(typeof(WearNTear),"IsWet"),AccessTools.Method(typeof(PeriodicStutterFix),"RainDecayNeedsWetCheck"));
 }
 /// <summary>
 /// With the max damage at 0 or below, the piece reads as dry and IsWet is not evaluated; for
 /// example, at 0.5 the real IsWet result is returned.
 /// </summary>
 public static bool RainDecayNeedsWetCheck(WearNTear piece){
  if(skipZeroRainWork.Value&&maxRainDamage.Value<=0f){SkippedRainChecks++;return false;}
  return piece.IsWet();
 }
 /// <summary>
 /// Only the single LogDebug(object) call in the recipe lookup is rerouted; other log levels and
 /// methods log as before.
 /// </summary>
 public static IEnumerable<CodeInstruction> QuietMissingRecipeLog(IEnumerable<CodeInstruction> code){
  return ReplaceOne(code,AccessTools.Method(typeof(BepInEx.Logging.ManualLogSource),"LogDebug",new Type[]{typeof(object)}),AccessTools.Method(typeof(PeriodicStutterFix),"RecipeMissLog"));
 }
 public static void RecipeMissLog(BepInEx.Logging.ManualLogSource source,object message){
  if(quietRecipeMisses.Value){SuppressedRecipeMessages++;return;}
  source.LogDebug(message);
 }
 /// <summary>
 /// Lets every call through while the option is off, the watcher has not been created, or it is
 /// faulted, so setup and recovery run as before. Otherwise it allows at most one call per realtime
 /// second: a call at 10.2 runs and sets the next time to 11.2, and calls before then are skipped.
 /// Realtime is used so time scaling does not stretch the interval.
 /// </summary>
 public static bool AllowBlueprintEnsure(){
  if(!blueprintPolling.Value||blueprintWatcher.GetValue(null)==null||(bool)blueprintFault.GetValue(null))return true;
  float now=Time.realtimeSinceStartup;
  if(now>=nextBlueprintEnsure){nextBlueprintEnsure=now+1f;return true;}
  SkippedBlueprintPolls++;return false;
 }
 public static void ResetBlueprintSchedule(){nextBlueprintEnsure=0f;}
 /// <summary>
 /// Skips the resolve-and-subscribe call only while the option is on and nothing has marked the
 /// assembly present.
 /// </summary>
 public static bool AllowOptionalBridgeLookup(){
  if(!optionalBridge.Value||dataForgePresent)return true;
  SkippedMissingBridgeLookups++;return false;
 }
 /// <summary>
 /// Harmony passes the private m_propertyBlock field by reference, so assigning it creates the
 /// block before UpdateBlock runs. Only the first repair is logged; the counter records the rest.
 /// </summary>
 public static void EnsureMaterialBlock(ref MaterialPropertyBlock ___m_propertyBlock){
  if(___m_propertyBlock!=null)return;
  ___m_propertyBlock=new MaterialPropertyBlock();
  RepairedMaterialBlocks++;
  if(RepairedMaterialBlocks==1)self.Logger.LogInfo("Initialized a missing MaterialMan property block; original rendering update will continue.");
 }
 /// <summary>
 /// Does nothing when the plugin is not loaded. It warns when the type, the field, or an IList
 /// value is missing, and otherwise keeps the list object read at this moment.
 /// </summary>
 void RegisterContainerList(string guid,string type,string field){
  PluginInfo info;
  if(!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid,out info))return;
  Type t=info.Instance.GetType().Assembly.GetType(type);
  FieldInfo f=t==null?null:AccessTools.Field(t,field);
  IList list=f==null?null:f.GetValue(null) as IList;
  if(list!=null)containerRegistries.Add(list);
  else Logger.LogWarning("Container lifetime cleanup unavailable: "+guid);
 }
 /// <summary>
 /// The GetComponent check keeps one tracker per container object; the tracker's Target is set to
 /// this container.
 /// </summary>
 public static void TrackContainerLifetime(Container __instance){
  if(!containerCleanup.Value||__instance==null||__instance.GetComponent<LocalContainerRegistryLifetime>()!=null)return;
  __instance.gameObject.AddComponent<LocalContainerRegistryLifetime>().Target=__instance;
 }
 /// <summary>
 /// ReferenceEquals skips Unity's null overload, so references to destroyed containers still match.
 /// The loop walks backward so RemoveAt does not shift unvisited items: [A,B,A] loses index 2, then
 /// index 0, leaving [B] and adding 2 to the counter.
 /// </summary>
 public static void ReleaseContainer(Container container){
  if(!containerCleanup.Value||ReferenceEquals(container,null))return;
  foreach(IList list in containerRegistries)for(int i=list.Count-1;i>=0;i--)if(ReferenceEquals(list[i],container)){list.RemoveAt(i);ReleasedContainerReferences++;}
 }
 /// <summary>
 /// Only suppresses the select vibration when neither gamepad nor touch input is active.
 /// </summary>
 public static bool AllowGlobalSelectVibration(){
  if(!keyboardVibration.Value||ZInput.IsGamepadActive()||ZInput.IsTouchActive())return true;
  SkippedKeyboardVibrations++;
  return false;
 }
 static void Clear(){lock(gate)missing.Clear();}
 /// <summary>
 /// Any assembly load clears the cache, but only an assembly with the watched name sets the
 /// presence flag.
 /// </summary>
 static void Loaded(object s,AssemblyLoadEventArgs e){if(e.LoadedAssembly.GetName().Name=="DataForge")dataForgePresent=true;Clear();}
 static void Changed(object s,FileSystemEventArgs e){dataForgePresent=true;Clear();}
 static void Renamed(object s,RenamedEventArgs e){dataForgePresent=true;Clear();}
 /// <summary>
 /// Only lookups for the watched assembly name use the cache. A cached miss for the same full name
 /// and directory sets the out assembly to null and the result to false, then skips the original.
 /// </summary>
 static bool Before(System.Reflection.AssemblyName assemblyName,string directory,ref Assembly assembly,ref bool __result){
  if(!cacheEnabled.Value||monitorFailed||assemblyName.Name!="DataForge")return true;
  lock(gate)if(missing.Contains(assemblyName.FullName+"|"+directory)){assembly=null;__result=false;return false;}
  return true;
 }
 /// <summary>
 /// Records failures only. It also runs after Before has skipped the original, in which case adding
 /// an existing key leaves the set unchanged.
 /// </summary>
 static void After(System.Reflection.AssemblyName assemblyName,string directory,bool __result){
  if(cacheEnabled.Value&&!monitorFailed&&assemblyName.Name=="DataForge"&&!__result)lock(gate)missing.Add(assemblyName.FullName+"|"+directory);
 }
 /// <summary>
 /// Looks for exactly one parameterless FindObjectsOfType&lt;Character&gt;() call. On any other
 /// count, the code is returned unchanged with a warning, and RidingPatchApplied stays false.
 /// </summary>
 static IEnumerable<CodeInstruction> OptimizeCharacterLookup(IEnumerable<CodeInstruction> instructions){
  List<CodeInstruction> code=new List<CodeInstruction>(instructions);
  int count=0,index=-1;
  for(int i=0;i<code.Count;i++){
   MethodInfo method=code[i].operand as MethodInfo;
   if(code[i].opcode==OpCodes.Call&&method!=null
    &&method.DeclaringType==typeof(UnityEngine.Object)
    &&method.Name=="FindObjectsOfType"
    &&method.IsGenericMethod
    &&method.GetGenericArguments()[0]==typeof(Character)
    &&method.GetParameters().Length==0){
    count++;
    index=i;
   }
  }
  if(count!=1){
   self.Logger.LogWarning("Better Riding lookup signature changed; optimization skipped.");
   return code;
  }
  // The replacement is also a static, parameterless method that returns Character[], so the call
  // opcode and stack stay as they were.
  code[index].operand=AccessTools.Method(typeof(PeriodicStutterFix),"GetActiveCharacters");
  RidingPatchApplied=true;
  return code;
 }
 /// <summary>
 /// With the option off, this runs a full scene query sorted by instance ID. With it on, it filters
 /// the character registry to objects that are active in the hierarchy and lack DontSave on both
 /// the component and its GameObject. It then sorts by instance ID, so both paths return arrays in
 /// the same order.
 /// </summary>
 public static Character[] GetActiveCharacters(){
  if(!ridingEnabled.Value)return UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.InstanceID);
  var characters=new List<Character>();
  foreach(Character character in Character.GetAllCharacters())
   if(character!=null&&character.gameObject.activeInHierarchy&&(character.hideFlags&HideFlags.DontSave)==0&&(character.gameObject.hideFlags&HideFlags.DontSave)==0)characters.Add(character);
  characters.Sort(delegate(Character a,Character b){return a.GetInstanceID().CompareTo(b.GetInstanceID());});
  return characters.ToArray();
 }
 /// <summary>
 /// Both network patches are installed only at the exact plugin version and only when the
 /// TimedDestruction view field was resolved.
 /// </summary>
 void InstallNetworkEffectFix(){
  fixWizardryEffects=Config.Bind("Optimizations","Repair Wizardry Summon Sound Networking",true,"Wizardry 1.2.3: materialize the two Surtling sound prefabs whose incoming ZDOs have no root ZNetView. Skip only nested network views of the four audited temporary Surtling sounds. Sound, timeout and summon statistics remain unchanged. Install on every peer.");
  PluginInfo info;
  wizardrySupported=BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("Therzie.Wizardry",out info)&&info.Metadata.Version==new Version(1,2,3);
  if(wizardrySupported&&timedView!=null){
   harmony.Patch(AccessTools.Method(typeof(ZNetScene),"CreateObject",new Type[]{typeof(ZDO)}),transpiler:new HarmonyMethod(typeof(PeriodicStutterFix),"RepairIncomingSoundClone"));
   harmony.Patch(AccessTools.Method(typeof(ZNetView),"Awake"),prefix:new HarmonyMethod(typeof(PeriodicStutterFix),"AllowSoundNetworkView"));
   Logger.LogInfo("Wizardry 1.2.3 Surtling sound network-object repair ready.");
  }
 }
 /// <summary>
 /// Requires exactly one Instantiate&lt;GameObject&gt;(GameObject, Vector3, Quaternion) call in
 /// CreateObject(ZDO); any other count throws, and the patch is not applied.
 /// </summary>
 public static IEnumerable<CodeInstruction> RepairIncomingSoundClone(IEnumerable<CodeInstruction> instructions){
  var code=new List<CodeInstruction>(instructions);int count=0;
  foreach(var instruction in code){
   MethodInfo method=instruction.operand as MethodInfo;
   if(instruction.opcode==OpCodes.Call&&method!=null&&method.DeclaringType==typeof(UnityEngine.Object)&&method.Name=="Instantiate"&&method.IsGenericMethod&&method.GetGenericArguments()[0]==typeof(GameObject)&&method.GetParameters().Length==3&&method.GetParameters()[1].ParameterType==typeof(Vector3)&&method.GetParameters()[2].ParameterType==typeof(Quaternion)){
    instruction.operand=AccessTools.Method(typeof(PeriodicStutterFix),"InstantiateNetworkSound");count++;
   }
  }
  if(count!=1)throw new InvalidOperationException("Expected one network Instantiate<GameObject>, found "+count);
  return code;
 }
 /// <summary>
 /// The original Instantiate always runs first. A ZNetView is added only for the two named cast and
 /// prespawn prefabs, only while ZNetView.m_initZDO is non-null, and only when the clone has no
 /// view of its own. TimedDestruction's view field then points at the added view.
 /// </summary>
 public static GameObject InstantiateNetworkSound(GameObject prefab,Vector3 position,Quaternion rotation){
  GameObject instance=UnityEngine.Object.Instantiate(prefab,position,rotation);
  if(!fixWizardryEffects.Value||!wizardrySupported||instance==null||ZNetView.m_initZDO==null||(prefab.name!="sfx_summonsurtling_cast_TW"&&prefab.name!="sfx_summonsurtling_prespawn_TW")||instance.GetComponent<ZNetView>()!=null)return instance;
  ZNetView view=instance.AddComponent<ZNetView>();
  TimedDestruction timed=instance.GetComponent<TimedDestruction>();
  if(timed!=null)timedView.SetValue(timed,view);
  RepairedSoundNetworkViews++;
  return instance;
 }
 /// <summary>
 /// The name filter and the parent check let root-level sound views and views without a networked
 /// ancestor run their normal Awake.
 /// </summary>
 public static bool AllowSoundNetworkView(ZNetView __instance){
  if(!wizardrySupported||!fixWizardryEffects.Value||__instance==null)return true;
  string name=Utils.GetPrefabName(__instance.gameObject);
  if(!WizardrySounds.Contains(name)||__instance.transform.parent==null)return true;
  // The search starts at the parent because GetComponentInParent includes the object itself and
  // would otherwise always find this view.
  ZNetView parent=__instance.transform.parent.GetComponentInParent<ZNetView>();
  if(parent==null)return true;
  // Returning false skips this view's original Awake; Unity performs the Destroy later in the
  // frame.
  UnityEngine.Object.Destroy(__instance);
  PreventedNestedSoundViews++;
  return false;
 }
 /// <summary>
 /// The static assembly-load handler is unsubscribed so it stops clearing the cache after this
 /// plugin is gone. The cache and the registry references are cleared, while counters and config
 /// entries keep their values.
 /// </summary>
 void OnDestroy(){AppDomain.CurrentDomain.AssemblyLoad-=Loaded;if(watcher!=null)watcher.Dispose();if(harmony!=null)harmony.UnpatchSelf();Clear();containerRegistries.Clear();}
}
