/*
 * Lets the player lock inventory slots with a hotkey and stores those locks, then hooks the game's
 * inventory code so automatic moves skip locked slots. Start installs the core patches, and also
 * the quick-stack patches when that soft dependency is present, through StartupPlan.Install. Ready
 * is set only after every patch succeeds; any failure removes all patches. Each inventory's locks
 * are an encoded RuleBook string: in the local player's m_customData for their own inventory, or
 * in the ZDO of the Container registered for that inventory. The Manual and Loading counters,
 * raised by patches, relax enforcement during manual GUI actions and inventory loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx; using BepInEx.Configuration; using HarmonyLib; using UnityEngine;
using ItemData = ItemDrop.ItemData;
namespace SlotAnchor;
[BepInPlugin(Id,"Slot Anchor","0.1.5"),BepInDependency(QssId,BepInDependency.DependencyFlags.SoftDependency),BepInIncompatibility("com.Azura.slotlock")]
public sealed class Plugin:BaseUnityPlugin{
 public const string Id="cz.torrodor.valheim.slotanchor",QssId="goldenrevolver.quick_stack_store";
 internal const string DataKey="cz.torrodor.valheim.slotanchor.rules.v1";
 /// <summary>
 /// Every filter checks Ready. Manual and Loading are nesting depths that patch finalizers restore
 /// to their saved values instead of decrementing.
 /// </summary>
 internal static Plugin Self; internal static bool Ready; internal static int Manual; internal static int Loading;
 ConfigEntry<KeyboardShortcut> hotkey;
 void Awake(){Self=this;hotkey=Config.Bind("1. Controls","Lock key",new KeyboardShortcut(KeyCode.J),"Zamknout/odemknout policko pod mysi. Pouze v otevrenem inventari. Zamek chrani pred automatickymi operacemi; rucni presuny jsou povolene.");}
 /// <summary>
 /// harmony is assigned before the try so the catch can unpatch anything already applied. The
 /// quick-stack installer is a lambda, so qss is only read when StartupPlan.Install chooses to call
 /// it.
 /// </summary>
 void Start(){harmony=new Harmony(Id);try{bool q=BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(QssId,out var qss);bool qssLoaded=StartupPlan.Install(q,q?qss.Metadata.Version.ToString():null,InstallCore,()=>InstallQss(qss.Instance.GetType().Assembly));Ready=true;Logger.LogInfo("Slot Anchor 0.1.5 READY. "+(qssLoaded?"Quick Stack "+StartupPlan.SupportedQuickStack+" integration installed.":"Standalone mode; Quick Stack is not installed.")+" Key: "+hotkey.Value);}catch(Exception e){Ready=false;harmony.UnpatchSelf();Logger.LogError("Slot Anchor DISABLED; no locks are active: "+e);}}
 Harmony harmony;
 /// <summary>
 /// Clearing Ready first makes every filter fall back to the unfiltered item lists while patches
 /// are being removed.
 /// </summary>
 void OnDestroy(){Ready=false;harmony?.UnpatchSelf();}
 /// <summary>
 /// Looks the field up on the runtime type, so it also works on boxed struct values such as grid
 /// positions.
 /// </summary>
 internal static object Field(object o,string n)=>AccessTools.Field(o.GetType(),n).GetValue(o);
 /// <summary>
 /// Only methods declared on the runtime type itself are searched. A null argument matches any
 /// parameter type, and the first method with the same name and arity whose parameters all match is
 /// invoked.
 /// </summary>
 internal static object Call(object o,string n,params object[] a){var m=AccessTools.GetDeclaredMethods(o.GetType()).FirstOrDefault(x=>x.Name==n&&x.GetParameters().Length==a.Length&&x.GetParameters().Select((p,i)=>a[i]==null||p.ParameterType.IsInstanceOfType(a[i])).All(c=>c));return m==null?throw new MissingMethodException(o.GetType().FullName,n+" with compatible arguments"):m.Invoke(o,a);}
 internal static int X(object pos)=>(int)Field(pos,"x");internal static int Y(object pos)=>(int)Field(pos,"y");
 internal static readonly FieldInfo ItemsField=AccessTools.Field(typeof(Inventory),"m_inventory");
 internal static object Pos(ItemData item)=>PosField.GetValue(item);
 /// <summary>
 /// Uses the drop prefab's name when one exists (Unity's object truth test), otherwise the shared
 /// item name. Lock rules compare against this string.
 /// </summary>
 internal static string Identity(ItemData item)=>!item.m_dropPrefab?item.m_shared.m_name:item.m_dropPrefab.name;
 internal static List<ItemData> Items(Inventory inv)=>(List<ItemData>)ItemsField.GetValue(inv);
 static readonly FieldInfo PosField=AccessTools.Field(typeof(ItemData),"m_gridPos");
 /// <summary>
 /// Weak tables keep no inventory alive. Register removes the old entry first because Add throws on
 /// a duplicate key.
 /// </summary>
 static readonly ConditionalWeakTable<Inventory,Container> Owners=new();
 static readonly ConditionalWeakTable<Inventory,Cache> CacheTable=new();
 internal static void Register(Container c){Inventory i=(Inventory)Field(c,"m_inventory");if(i!=null){Owners.Remove(i);Owners.Add(i,c);}}
 internal static Container OwnerOf(Inventory inventory)=>inventory!=null&&Owners.TryGetValue(inventory,out Container c)?c:null;
 static object Zdo(Container c){var n=Field(c,"m_nview");return n==null?null:Call(n,"GetZDO");}
 /// <summary>
 /// Returns "" when no rules are stored, when the container is not registered or destroyed, or when
 /// it has no ZDO.
 /// </summary>
 internal static string ReadRaw(Inventory inv){var p=Player.m_localPlayer;if(p&&inv==p.GetInventory()){var data=(Dictionary<string,string>)Field(p,"m_customData");return data.TryGetValue(DataKey,out var v)?v:"";}if(Owners.TryGetValue(inv,out var c)&&c){object z=Zdo(c);if(z!=null)return (string)Call(z,"GetString",DataKey,"");}return "";}
 /// <summary>
 /// A null inventory gets a fresh empty book that is not cached. Otherwise the book is decoded
 /// again only when the stored string has changed, so a ZDO changed elsewhere is picked up on the
 /// next read. The returned book is the cached instance.
 /// </summary>
 internal static RuleBook Rules(Inventory inv){if(inv==null)return new();string raw=ReadRaw(inv);Cache c=CacheTable.GetValue(inv,_=>new());if(c.Book==null||c.Raw!=raw){c.Book=RuleBook.Decode(raw);c.Raw=raw;}return c.Book;}
 sealed class Cache{public string Raw;public RuleBook Book;}
 /// <summary>
 /// Writes for the player's own inventory always succeed. A container is written only when its net
 /// view reports ownership; otherwise a message is shown and false returned, so the hotkey shows no
 /// confirmation.
 /// </summary>
 static bool Save(Inventory inv,RuleBook rules){string raw=rules.Encode();var p=Player.m_localPlayer;if(p&&inv==p.GetInventory()){((Dictionary<string,string>)Field(p,"m_customData"))[DataKey]=raw;return true;}if(!Owners.TryGetValue(inv,out var c)||!c)return false;var nv=Field(c,"m_nview");if(nv==null||!(bool)Call(nv,"IsOwner")){Message("Truhla ještě není připravená. Zkus J znovu.");return false;}object z=Zdo(c);if(z==null)return false;Call(z,"Set",DataKey,raw);return true;}
 internal static bool Locked(Inventory inv,ItemData item){var p=Pos(item);return Rules(inv).Locked(X(p),Y(p));}
 /// <summary>
 /// Returns the live list itself when not Ready, while loading, or when no slot is locked;
 /// otherwise a filtered copy. Example: locks at (0,0), items at (0,0) and (1,0) gives a list
 /// holding only the (1,0) item.
 /// </summary>
 internal static List<ItemData> UnlockedItems(Inventory inv){var all=Items(inv);if(!Ready||Loading>0)return all;var rules=Rules(inv);if(rules.Slots.Count==0)return all;return all.Where(i=>{var p=Pos(i);return !rules.Locked(X(p),Y(p));}).ToList();}
 /// <summary>
 /// During manual GUI actions, stacking may top up stacks that sit in locked slots.
 /// </summary>
 internal static List<ItemData> StackCandidates(Inventory inv)=>Manual>0?Items(inv):UnlockedItems(inv);
 /// <summary>
 /// Shared sentinel returned for empty locked cells so that code searching for an empty slot treats
 /// them as occupied.
 /// </summary>
 internal static readonly ItemData ReservedMarker=new();
 internal static ItemData EmptyProbe(Inventory inv,int x,int y){var result=inv.GetItemAt(x,y);return result==null&&Ready&&Loading==0&&Rules(inv).Locked(x,y)?ReservedMarker:result;}
 internal static void Message(string text){if(Player.m_localPlayer)Player.m_localPlayer.Message(MessageHud.MessageType.Center,text);}
 /// <summary>
 /// Ignored while an item is being dragged or text input is active. The open container is
 /// registered first so Save can reach its ZDO. The player grid is checked before the container
 /// grid, and the first hovered element ends the loop. The book is decoded fresh instead of taken
 /// from Rules, so the cached book is untouched if Save fails. Pressing over a locked cell removes
 /// its key (unlock); over an unlocked cell the key is mapped to the occupant's Identity, and an
 /// empty cell is refused.
 /// </summary>
 void Update(){if(!Ready||!InventoryGui.instance||!InventoryGui.IsVisible()||!Player.m_localPlayer)return;try{if(!hotkey.Value.IsDown()||TextInputActive())return;var gui=InventoryGui.instance;if(Field(gui,"m_dragItem")!=null)return;var current=(Container)Field(gui,"m_currentContainer");if(current)Register(current);foreach(var grid in new[]{gui.m_playerGrid,(InventoryGrid)Field(gui,"m_containerGrid")}){if(!grid||!grid.gameObject.activeInHierarchy)continue;var hovered=Call(grid,"GetHoveredElement");if(hovered!=null){var gp=Call(grid,"GetElementPos",hovered);int x=X(gp),y=Y(gp);if(x<0||y<0)return;var inv=grid.GetInventory();if(inv==null)return;var rules=RuleBook.Decode(ReadRaw(inv));string key=RuleBook.Key(x,y);bool removed=rules.Slots.Remove(key);if(!removed){var item=inv.GetItemAt(x,y);if(item==null){Message("Nejdřív vlož do políčka předmět.");return;}rules.Slots[key]=Identity(item);}if(Save(inv,rules))Message(removed?"Políčko odemčeno":"Políčko uzamčeno — pouze ruční přesuny");return;}}}catch(Exception e){Logger.LogError("Lock input failed: "+e);}}
 /// <summary>
 /// The hotkey is suppressed if the chat has focus, IMGUI holds keyboard control, any plugin's bool
 /// DisplayingWindow is true, a UI input field is selected, or a static bool IsVisible() on types
 /// named Chat, Console, TextInput or Menu returns true.
 /// </summary>
 static bool TextInputActive(){if(Chat.instance&&Chat.instance.HasFocus())return true;object c=Type.GetType("UnityEngine.GUIUtility, UnityEngine.IMGUIModule")?.GetProperty("keyboardControl")?.GetValue(null,null);if(c is int i&&i!=0)return true;foreach(var info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values){var p=info.Instance;if(p&&AccessTools.Property(p.GetType(),"DisplayingWindow") is PropertyInfo prop&&prop.PropertyType==typeof(bool)&&(bool)prop.GetValue(p,null))return true;}var es=AccessTools.TypeByName("UnityEngine.EventSystems.EventSystem");object ev=es?.GetProperty("current")?.GetValue(null,null);var o=ev==null?null:es.GetProperty("currentSelectedGameObject").GetValue(ev,null) as GameObject;if(o&&(o.GetComponent("TMP_InputField")||o.GetComponent("InputField")))return true;foreach(var n in new[]{"Chat","Console","TextInput","Menu"}){var t=AccessTools.TypeByName(n);var m=t==null?null:AccessTools.Method(t,"IsVisible",Type.EmptyTypes);if(m!=null&&m.IsStatic&&m.ReturnType==typeof(bool)&&(bool)m.Invoke(null,null))return true;}return false;}
 /// <summary>
 /// A missing target throws, so Start's catch disables the whole plugin instead of leaving it
 /// half-patched.
 /// </summary>
 void Patch(MethodBase target,string pre=null,string post=null,string trans=null,string fin=null){HarmonyMethod H(string n)=>n==null?null:new HarmonyMethod(typeof(Patches),n);if(target==null)throw new MissingMethodException("Required patch target missing");harmony.Patch(target,H(pre),H(post),H(trans),H(fin));}
 /// <summary>
 /// The grave API is checked before any patch is applied.
 /// </summary>
 void InstallCore(){Patches.ValidateGraveApi();Patch(AccessTools.Method(typeof(Container),"Awake"),null,nameof(Patches.ContainerAwake));
  // Load methods raise Loading, so saved items go back to their stored positions whatever the
  // locks say.
  foreach(var load in MethodLookup.InventoryLoadMethods(typeof(Inventory)))Patch(load,nameof(Patches.LoadEnter),null,null,nameof(Patches.LoadExit));
  // FindEmptySlot's GetItemAt calls are redirected to EmptyProbe, which reports empty locked cells
  // as taken.
  Patch(AccessTools.Method(typeof(Inventory),"FindEmptySlot"),null,null,nameof(Patches.EmptySlots));
  Patch(AccessTools.Method(typeof(Inventory),"FindFreeStackItem"),null,null,nameof(Patches.StackReads));Patch(AccessTools.Method(typeof(Inventory),"FindFreeStackSpace"),null,null,nameof(Patches.StackReads));
  Patch(AccessTools.Method(typeof(Inventory),"AddItem",new[]{typeof(ItemData),typeof(int),typeof(int),typeof(int),typeof(bool)}),nameof(Patches.AddAt));
  var posType=PosField.FieldType;Patch(AccessTools.Method(typeof(Inventory),"AddItem",new[]{typeof(ItemData),posType}),nameof(Patches.AddPos));
  Patch(AccessTools.Method(typeof(InventoryGrid),"DropItem"),nameof(Patches.Drop));
  // These GUI handlers count as manual, so MayAdd lets an accepted item into its locked slot.
  foreach(string n in new[]{"OnSelectedItem","OnRightClickItem","OnDropOutside","OnReleasedItem"})Patch(AccessTools.Method(typeof(InventoryGui),n),nameof(Patches.ManualEnter),null,null,nameof(Patches.ManualExit));
  // Take-all responses raise the auto depth, which makes MoveAll enumerate only unlocked items.
  Patch(AccessTools.Method(typeof(Container),"RPC_TakeAllResponse"),nameof(Patches.AutoEnter),null,null,nameof(Patches.AutoExit));
  // The prefix sets up a grave recovery before MoveAll reads its lists, and the finalizer restores
  // the previous context.
  Patch(AccessTools.Method(typeof(Inventory),"MoveAll",new Type[]{typeof(Inventory)}),nameof(Patches.BeginGraveRecovery),null,nameof(Patches.MoveAllReads),nameof(Patches.EndGraveRecovery));
  Patch(AccessTools.Method(typeof(Inventory),nameof(Inventory.MoveItemToThis),new[]{typeof(Inventory),typeof(ItemData)}),nameof(Patches.RecoverSingleGraveItem));
 Patch(AccessTools.Method(typeof(Inventory),"StackAll"),null,null,nameof(Patches.StackAllReads));
 Patch(AccessTools.Method(typeof(InventoryGrid),"UpdateGui"),null,nameof(Patches.Draw));
 }
 /// <summary>
 /// GetType with throwOnError set makes a missing quick-stack type abort the install. Each listed
 /// method has its item-list reads filtered, and sorting is validated first. Allowed sort slots are
 /// trimmed afterwards, and QuickStackIntoThisContainer gets both a list-filtering prefix and a
 /// chest-read transpiler.
 /// </summary>
 void InstallQss(Assembly a){foreach(string qualified in new[]{"SortModule.SortInternal","QuickStackModule.DoQuickStack","RestockModule.DoRestock","RestockModule.RestockFromThisContainer","StoreTakeAllModule.MoveAllItemsInOrder","TrashModule.QuickTrash"}){string[]p=qualified.Split('.');var m=AccessTools.Method(a.GetType("QuickStackStore."+p[0],true),p[1]);Patch(m,qualified=="SortModule.SortInternal"?nameof(Patches.ValidateSort):null,null,nameof(Patches.FilterReads));Logger.LogInfo("Protected QSS "+qualified);}Patch(AccessTools.Method(a.GetType("QuickStackStore.SortModule",true),"GetAllowedSlots"),null,nameof(Patches.AllowedSlots));Patch(AccessTools.Method(a.GetType("QuickStackStore.QuickStackModule",true),"QuickStackIntoThisContainer",new[]{typeof(List<ItemData>),typeof(List<ItemData>),typeof(Inventory),typeof(Inventory),typeof(bool)}),nameof(Patches.QuickStackTransfer),null,nameof(Patches.QuickStackChestReads));}}
