/*
 * Holds the Harmony prefixes, postfixes, finalizers and transpilers that Plugin installs.
 * Transpilers send a target's reads of an inventory's item list to methods that drop items in
 * locked slots. AddAt and AddPos veto adds into locked cells. Enter/Exit pairs keep nesting
 * counters through __state. When the player moves items out of their own tombstone,
 * activeGraveRecovery lets an item land in a locked slot that reserves it at the grid position it
 * had in the grave.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Reflection;using System.Reflection.Emit;using BepInEx.Bootstrap;using HarmonyLib;using UnityEngine;using ItemData=ItemDrop.ItemData;
namespace SlotAnchor;
static class Patches{
/// <summary>
/// Nesting depth of take-all responses; read by MoveAllItems.
/// </summary>
static int auto;
 static readonly MethodInfo IsLocalGraveOwner=AccessTools.Method(typeof(TombStone),"IsOwner",Type.EmptyTypes);
 internal static void ValidateGraveApi(){
  if(IsLocalGraveOwner==null||IsLocalGraveOwner.ReturnType!=typeof(bool))throw new MissingMethodException(typeof(TombStone).FullName,"IsOwner");
 }
 internal sealed class GraveRecovery{
  internal readonly Inventory Source;internal readonly Inventory Destination;
  internal GraveRecovery(Inventory source,Inventory destination){Source=source;Destination=destination;}
 }
 /// <summary>
 /// The current recovery context. Callers save and restore it around nested moves.
 /// </summary>
 static GraveRecovery activeGraveRecovery;
 static GraveRecovery GetGraveRecovery(Inventory source,Inventory destination){
  // Returns null unless locks are enforced, the destination is the local player's inventory with
  // at least one lock, and the source belongs to a registered container carrying a TombStone that
  // reports the local player as owner.
  if(!Plugin.Ready||Plugin.Loading>0||Player.m_localPlayer==null||destination!=Player.m_localPlayer.GetInventory()||Plugin.Rules(destination).Slots.Count==0)return null;
  var c=Plugin.OwnerOf(source);
  if(!c)return null;
  var grave=c.GetComponent<TombStone>();
  return grave&&(bool)IsLocalGraveOwner.Invoke(grave,null)?new GraveRecovery(source,destination):null;
 }
 /// <summary>
 /// Saves any outer context in __state before the nested one replaces it.
 /// </summary>
 public static void BeginGraveRecovery(Inventory __instance,Inventory __0,out GraveRecovery __state){
  __state=activeGraveRecovery;
  activeGraveRecovery=GetGraveRecovery(__0,__instance);
 }
 public static void EndGraveRecovery(GraveRecovery __state)=>activeGraveRecovery=__state;
 static bool CanRestoreGraveSlot(GraveRecovery recovery,Inventory destination,ItemData item,int x,int y,RuleBook rules){
  if(recovery==null||recovery.Destination!=destination)return false;
  var p=Plugin.Pos(item);
  // The item's own grid position must match a reserved slot for its identity. That cell must be
  // empty, and the item must still be in the grave.
  return rules.MatchesReservedSlot(x,y,Plugin.X(p),Plugin.Y(p),Plugin.Identity(item))&&destination.GetItemAt(x,y)==null&&recovery.Source.ContainsItem(item);
 }
 /// <summary>
 /// Prefix: returning true runs the original move. Example: a grave item at (3,0) with the player's
 /// lock at (3,0) for the same identity and that cell empty goes straight into (3,0) through the
 /// positional overload. The context is set around that call so AddAt allows the locked cell. If
 /// the positional move fails, the original still runs.
 /// </summary>
 public static bool RecoverSingleGraveItem(Inventory __instance,Inventory __0,ItemData __1){
  var recovery=GetGraveRecovery(__0,__instance);
  if(recovery==null||__1==null||__1.m_stack<=0)return true;
  var p=Plugin.Pos(__1);int x=Plugin.X(p),y=Plugin.Y(p);
  if(!CanRestoreGraveSlot(recovery,__instance,__1,x,y,Plugin.Rules(__instance)))return true;
  var previous=activeGraveRecovery;activeGraveRecovery=recovery;
  try{return !__instance.MoveItemToThis(__0,__1,__1.m_stack,x,y);}
  finally{activeGraveRecovery=previous;}
 }
 public static void ContainerAwake(Container __instance)=>Plugin.Register(__instance);
 /// <summary>
 /// Arguments 0 and 1 are item lists and argument 2 is the inventory whose rules apply. Both lists
 /// are filtered by each item's grid position.
 /// </summary>
 public static void QuickStackTransfer(object[] __args){if(!Plugin.Ready||Plugin.Loading>0)return;var rules=Plugin.Rules((Inventory)__args[2]);for(int i=0;i<2;i++)QuickStackProtection.Filter((List<ItemData>)__args[i],rules,item=>Plugin.X(Plugin.Pos(item)),item=>Plugin.Y(Plugin.Pos(item)));}
 /// <summary>
 /// Exit handlers restore the saved depth instead of decrementing. Because they run as finalizers,
 /// a throwing original cannot leave a counter raised.
 /// </summary>
 public static void ManualEnter(out int __state){__state=Plugin.Manual;Plugin.Manual++;}public static void ManualExit(int __state)=>Plugin.Manual=__state;public static void LoadEnter(out int __state){__state=Plugin.Loading;Plugin.Loading++;}public static void LoadExit(int __state)=>Plugin.Loading=__state;public static void AutoEnter(out int __state){__state=auto;auto++;}public static void AutoExit(int __state)=>auto=__state;
 public static List<ItemData> MoveAllItems(Inventory inv)=>auto>0?Plugin.UnlockedItems(inv):Plugin.Items(inv);
 /// <summary>
 /// Reads of the m_inventory field and calls to GetAllItems() in the target are replaced with calls
 /// to the named static method.
 /// </summary>
 static IEnumerable<CodeInstruction> ReplaceReads(IEnumerable<CodeInstruction> src,string method,Type type)=>Instrumentation.ListReads(src,Plugin.ItemsField,AccessTools.Method(typeof(Inventory),"GetAllItems",Type.EmptyTypes),AccessTools.Method(type,method));
 public static IEnumerable<CodeInstruction> FilterReads(IEnumerable<CodeInstruction> src)=>ReplaceReads(src,"UnlockedItems",typeof(Plugin));
 public static IEnumerable<CodeInstruction> StackReads(IEnumerable<CodeInstruction> src)=>ReplaceReads(src,"StackCandidates",typeof(Plugin));
 public static IEnumerable<CodeInstruction> QuickStackChestReads(IEnumerable<CodeInstruction> source,ILGenerator generator)
   =>Instrumentation.QuickStackChestReads(source,Plugin.ItemsField,AccessTools.Method(typeof(Plugin),"UnlockedItems"),
     AccessTools.PropertyGetter(typeof(List<ItemData>),"Count"),
     AccessTools.PropertyGetter(typeof(List<ItemData>),"Item"),
     generator.DeclareLocal(typeof(List<ItemData>)));
 /// <summary>
 /// After the list reads are filtered, ContainsItemByName is also replaced, so an item that sits
 /// only in a locked chest slot does not count as present.
 /// </summary>
 public static IEnumerable<CodeInstruction> StackAllReads(IEnumerable<CodeInstruction> source)
   =>Instrumentation.StackAllChestMatch(FilterReads(source),AccessTools.Method(typeof(Inventory),"ContainsItemByName",new[]{typeof(string)}),
     AccessTools.Method(typeof(Patches),"ContainsUnlockedItem"));
 public static bool ContainsUnlockedItem(Inventory chest,string name)=>Plugin.UnlockedItems(chest).Any(item=>item.m_shared.m_name==name);
 public static IEnumerable<CodeInstruction> MoveAllReads(IEnumerable<CodeInstruction> src)=>ReplaceReads(src,"MoveAllItems",typeof(Patches));
 public static IEnumerable<CodeInstruction> EmptySlots(IEnumerable<CodeInstruction> src)
   =>Instrumentation.EmptySlots(src,AccessTools.Method(typeof(Inventory),"GetItemAt"),AccessTools.Method(typeof(Plugin),"EmptyProbe"));
 /// <summary>
 /// Prefix that skips sorting, with a message, if any item lies outside the grid or shares a cell
 /// with another. Example: in an 8-wide inventory, an item at x=8 stops the sort.
 /// </summary>
 public static bool ValidateSort(object[] __args){if(!Plugin.Ready)return true;var inv=(Inventory)__args[0];var seen=new HashSet<string>();foreach(var item in Plugin.Items(inv)){var p=Plugin.Pos(item);int x=Plugin.X(p),y=Plugin.Y(p);if(x<0||y<0||x>=inv.GetWidth()||y>=inv.GetHeight()||!seen.Add(RuleBook.Key(x,y))){Plugin.Message("Třídění zastaveno: inventář obsahuje neplatné nebo překrývající se pozice.");return false;}}return true;}
 /// <summary>
 /// Removes every locked cell from the result. When argument 2 is non-null, it also removes the
 /// cells of items that ShouldSortItem rejects. The list is walked backwards so a removal never
 /// shifts indices still to be visited.
 /// </summary>
 public static void AllowedSlots(object[] __args,object __result,MethodBase __originalMethod){if(!Plugin.Ready)return;var inv=(Inventory)__args[0];var list=(System.Collections.IList)__result;var protectedKeys=new HashSet<string>(Plugin.Rules(inv).Slots.Keys);if(__args[2]!=null){var c=AccessTools.Method(__originalMethod.DeclaringType,"ShouldSortItem");foreach(var item in Plugin.Items(inv))if(!(bool)c.Invoke(null,new[]{item,__args[2],inv.GetHeight(),inv.GetWidth(),__args[1]}))protectedKeys.Add(RuleBook.Key(Plugin.X(Plugin.Pos(item)),Plugin.Y(Plugin.Pos(item))));}for(int i=list.Count-1;i>=0;i--)if(protectedKeys.Contains(RuleBook.Key(Plugin.X(list[i]),Plugin.Y(list[i]))))list.RemoveAt(i);}
 /// <summary>
 /// Allowed when locks are not enforced, when the cell is unlocked, or during a manual action when
 /// the cell's rule accepts the item's identity.
 /// </summary>
 static bool MayAdd(Inventory inv,ItemData item,int x,int y){if(!Plugin.Ready||Plugin.Loading>0)return true;var rules=Plugin.Rules(inv);return !rules.Locked(x,y)||(Plugin.Manual>0&&rules.Accepts(x,y,Plugin.Identity(item)));}
 /// <summary>
 /// Only AddAt allows a grave restore. On a veto both prefixes set the result to false and skip the
 /// original.
 /// </summary>
 public static bool AddAt(Inventory __instance,object[] __args,ref bool __result){var item=(ItemData)__args[0];int x=(int)__args[2],y=(int)__args[3];if(MayAdd(__instance,item,x,y))return true;if(activeGraveRecovery!=null&&CanRestoreGraveSlot(activeGraveRecovery,__instance,item,x,y,Plugin.Rules(__instance)))return true;__result=false;return false;}public static bool AddPos(Inventory __instance,object[] __args,ref bool __result){if(MayAdd(__instance,(ItemData)__args[0],Plugin.X(__args[1]),Plugin.Y(__args[1])))return true;__result=false;return false;}
 /// <summary>
 /// Refuses the drop if the target cell does not accept the item, or if swapping would put a
 /// different kind of existing item into a source cell that does not accept it. Example: dropping a
 /// sword onto a cell locked for wood is refused.
 /// </summary>
 public static bool Drop(InventoryGrid __instance,object[] __args,ref bool __result){if(!Plugin.Ready)return true;var source=(Inventory)__args[0];var item=(ItemData)__args[1];var pos=__args[3];var target=__instance.GetInventory();var existing=target.GetItemAt(Plugin.X(pos),Plugin.Y(pos));var p=Plugin.Pos(item);if(!Plugin.Rules(target).Accepts(Plugin.X(pos),Plugin.Y(pos),Plugin.Identity(item))||(existing!=null&&Plugin.Identity(existing)!=Plugin.Identity(item)&&!Plugin.Rules(source).Accepts(Plugin.X(p),Plugin.Y(p),Plugin.Identity(existing)))){__result=false;Plugin.Message("Políčko je rezervované pro jiný předmět. Odemkni ho klávesou J.");return false;}return true;}
 public static void Draw(InventoryGrid __instance){if(Plugin.Ready)Overlay.Draw(__instance);}}
