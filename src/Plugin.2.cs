using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SlotAnchor
{
    [BepInPlugin(Id, "Slot Anchor", "0.1.2")]
    [BepInDependency(QssId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInIncompatibility("com.jsmith.slotlock")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "cz.torrodor.valheim.slotanchor";
        public const string QssId = "jdoe.quick_stack_store";
        /// <summary>
        /// Saved locks are stored under this key in player data and container ZDOs. Renaming it
        /// leaves existing locks unread.
        /// </summary>
        internal const string DataKey = "cz.torrodor.valheim.slotanchor.rules.v1";
        internal static Plugin Self;
        internal static bool Ready;
        /// <summary>
        /// These are nesting counters. A value above zero means execution is inside a hand-driven
        /// action or an inventory load.
        /// </summary>
        internal static int Manual, Loading;
        private ConfigEntry<KeyboardShortcut> hotkey;
        private Harmony harmony;
        internal static readonly FieldInfo ItemsField = AccessTools.Field(typeof(Inventory), "m_inventory");
        private static readonly FieldInfo PosField = AccessTools.Field(typeof(ItemDrop.ItemData), "m_gridPos");
        /// <summary>
        /// This maps an inventory back to its container so the container's ZDO can be found. It
        /// does not keep the inventory alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Inventory, Container> Owners = new ConditionalWeakTable<Inventory, Container>();
        private sealed class Cache { public string Raw; public RuleBook Book; }
        private static readonly ConditionalWeakTable<Inventory, Cache> CacheTable = new ConditionalWeakTable<Inventory, Cache>();
        /// <summary>
        /// This is a placeholder item and is never put into an inventory. It only makes a locked
        /// empty slot look taken to code that probes by position.
        /// </summary>
        internal static readonly ItemDrop.ItemData ReservedMarker = new ItemDrop.ItemData();
        void Awake(){Self=this;hotkey=Config.Bind("1. Controls","Lock key",new KeyboardShortcut(KeyCode.J),"Zamknout/odemknout policko pod mysi. Pouze v otevrenem inventari. Zamek chrani pred automatickymi operacemi; rucni presuny jsou povolene.");}
        void Start()
        {
            harmony=new Harmony(Id);
            try{
                var q=Chainloader.PluginInfos.TryGetValue(QssId,out var info);
                bool c=StartupPlan.Install(q,q?info.Metadata.Version.ToString():null,InstallCore,
                    ()=>InstallQss(info.Instance.GetType().Assembly));
                Ready=true;
                Logger.LogInfo("Slot Anchor 0.1.2 READY. "+(c?"Quick Stack 1.4.16 integration installed.":"Standalone mode; Quick Stack is not installed.")+" Key: "+hotkey.Value);
            }catch(Exception e){Ready=false;harmony.UnpatchSelf();Logger.LogError("Slot Anchor DISABLED; no locks are active: "+e);}
        }
        void OnDestroy(){Ready=false;harmony?.UnpatchSelf();}

        internal static object Field(object o,string n)=>AccessTools.Field(o.GetType(),n).GetValue(o);
        internal static object Call(object o,string n,params object[] a)
        {
            // This finds the first method declared on the runtime type itself, with the same name
            // and argument count. A null argument matches any parameter type.
            var m=AccessTools.GetDeclaredMethods(o.GetType()).FirstOrDefault(x=>x.Name==n&&x.GetParameters().Length==a.Length&&x.GetParameters().Select((p,i)=>a[i]==null||p.ParameterType.IsInstanceOfType(a[i])).All(c=>c));
            if(m==null)throw new MissingMethodException(o.GetType().FullName,n+" with compatible arguments");
            return m.Invoke(o,a);
        }
        internal static int X(object pos)=>(int)Field(pos,"x");
        internal static int Y(object pos)=>(int)Field(pos,"y");
        internal static object Pos(ItemDrop.ItemData item)=>PosField.GetValue(item);
        /// <summary>
        /// The prefab name is used when there is one. Draw looks this value up with
        /// ObjectDB.GetItemPrefab, so a name-only identity shows no ghost icon.
        /// </summary>
        internal static string Identity(ItemDrop.ItemData item)=>item.m_dropPrefab?item.m_dropPrefab.name:item.m_shared.m_name;
        internal static List<ItemDrop.ItemData> Items(Inventory inv)=>(List<ItemDrop.ItemData>)ItemsField.GetValue(inv);
        /// <summary>
        /// ConditionalWeakTable.Add throws on an existing key, so any earlier owner is removed
        /// first.
        /// </summary>
        internal static void Register(Container c){var inv=(Inventory)Field(c,"m_inventory");if(inv!=null){Owners.Remove(inv);Owners.Add(inv,c);}}
        static object Zdo(Container c){var nv=Field(c,"m_nview");return nv==null?null:Call(nv,"GetZDO");}
        internal static string ReadRaw(Inventory inv)
        {
            var p=Player.m_localPlayer;
            // The player's locks live in the player's custom data, and a container's locks live in
            // its ZDO. Any other inventory reads as an empty rule string.
            if(p&&ReferenceEquals(inv,p.GetInventory()))return ((Dictionary<string,string>)Field(p,"m_customData")).TryGetValue(DataKey,out var v)?v:"";
            if(Owners.TryGetValue(inv,out var c)&&c){var z=Zdo(c);return z==null?"":(string)Call(z,"GetString",DataKey,"");}
            return"";
        }
        internal static RuleBook Rules(Inventory inv)
        {
            if(inv==null)return new RuleBook();
            var raw=ReadRaw(inv);var cache=CacheTable.GetValue(inv,_=>new Cache());
            // The stored string is read on every call, but it is decoded again only when it
            // differs from the last one seen.
            if(cache.Book==null||cache.Raw!=raw){cache.Book=RuleBook.Decode(raw);cache.Raw=raw;}
            return cache.Book;
        }
        static bool Save(Inventory inv,RuleBook rules)
        {
            string raw=rules.Encode();var p=Player.m_localPlayer;
            if(p&&ReferenceEquals(inv,p.GetInventory())){((Dictionary<string,string>)Field(p,"m_customData"))[DataKey]=raw;return true;}
            if(!Owners.TryGetValue(inv,out var c)||!c)return false;var nv=Field(c,"m_nview");
            // Only the ZDO owner writes the rules. Anyone else gets a message and can press the
            // key again.
            if(nv==null||!(bool)Call(nv,"IsOwner")){Message("Truhla ještě není připravená. Zkus J znovu.");return false;}
            var z=Zdo(c);if(z==null)return false;Call(z,"Set",DataKey,raw);return true;
        }
        internal static bool Locked(Inventory inv,ItemDrop.ItemData item){var p=Pos(item);return Rules(inv).Locked(X(p),Y(p));}
        internal static List<ItemDrop.ItemData> UnlockedItems(Inventory inv)
        {
            // When nothing is filtered, the live inventory list is returned. A filtered copy is
            // returned only when at least one slot is locked.
            var all=Items(inv);if(!Ready||Loading>0)return all;var r=Rules(inv);if(r.Slots.Count==0)return all;
            return all.Where(i=>{var p=Pos(i);return!r.Locked(X(p),Y(p));}).ToList();
        }
        /// <summary>
        /// During a hand-driven GUI action, locked slots still count as stacking targets, so moving
        /// items by hand keeps working.
        /// </summary>
        internal static List<ItemDrop.ItemData> StackCandidates(Inventory inv)=>Manual>0?Items(inv):UnlockedItems(inv);
        internal static ItemDrop.ItemData EmptyProbe(Inventory inv,int x,int y)
        {
            var item=inv.GetItemAt(x,y);
            // An empty but locked slot is reported as occupied by the shared marker, so a search
            // for free space passes over it. During a load, or before the patches are installed,
            // the real contents are returned instead.
            return item==null&&Ready&&Loading==0&&Rules(inv).Locked(x,y)?ReservedMarker:item;
        }
        internal static void Message(string text)
        {
            if(Player.m_localPlayer)Player.m_localPlayer.Message(MessageHud.MessageType.Center,text,0,null);
        }

        void Update()
        {
            if(!Ready||!InventoryGui.instance||!InventoryGui.IsVisible()||!Player.m_localPlayer)return;
            try{
                if(!hotkey.Value.IsDown()||TextInputActive())return;
                // Key presses are ignored while an item is being dragged.
                var gui=InventoryGui.instance;if(Field(gui,"m_dragItem")!=null)return;
                var cont=(Container)Field(gui,"m_currentContainer");if(cont)Register(cont);
                foreach(var grid in new[]{gui.m_playerGrid,(InventoryGrid)Field(gui,"m_containerGrid")})
                {
                    if(!grid||!grid.gameObject.activeInHierarchy)continue;
                    var h=Call(grid,"GetHoveredElement");if(h==null)continue;
                    // A negative position stops the whole key press rather than trying the other
                    // grid.
                    var p=Call(grid,"GetElementPos",h);int x=X(p),y=Y(p);if(x<0||y<0)return;
                    // The rules are decoded fresh rather than taken from the cache, so a failed
                    // Save leaves the cached book untouched.
                    var inv=grid.GetInventory();if(inv==null)return;var rules=RuleBook.Decode(ReadRaw(inv));
                    // This toggles the lock. If a rule existed, removing it unlocks the slot.
                    // Otherwise the slot is locked to whatever item is in it now, so an empty slot
                    // can never be locked.
                    string key=RuleBook.Key(x,y);bool remove=rules.Slots.Remove(key);
                    if(!remove){var occupant=inv.GetItemAt(x,y);
                        if(occupant==null){Message("Nejdřív vlož do políčka předmět.");return;}rules.Slots[key]=Identity(occupant);}
                    if(Save(inv,rules))Message(remove?"Políčko odemčeno":"Políčko uzamčeno — pouze ruční přesuny");
                    return;
                }
            }catch(Exception e){Logger.LogError("Lock input failed: "+e);}
        }

        static bool TextInputActive()
        {
            if(Chat.instance&&Chat.instance.HasFocus())return true;
            var unity=Type.GetType("UnityEngine.GUIUtility, UnityEngine.IMGUIModule");
            var keyboard=unity?.GetProperty("keyboardControl")?.GetValue(null,null);
            // A nonzero IMGUI keyboardControl means some text control has focus.
            if(keyboard is int n&&n!=0)return true;
            foreach(var info in Chainloader.PluginInfos.Values)
            {
                var plugin=info.Instance;if(!plugin)continue;
                // Any plugin that exposes a true bool DisplayingWindow counts as capturing input.
                var prop=AccessTools.Property(plugin.GetType(),"DisplayingWindow");
                if(prop!=null&&prop.PropertyType==typeof(bool)&&(bool)prop.GetValue(plugin,null))return true;
            }
            var eventType=AccessTools.TypeByName("UnityEngine.EventSystems.EventSystem");
            var current=eventType?.GetProperty("current")?.GetValue(null,null);
            var selected=current==null?null:eventType.GetProperty("currentSelectedGameObject").GetValue(current,null) as GameObject;
            if(selected&&(selected.GetComponent("TMP_InputField")||selected.GetComponent("InputField")))return true;
            foreach(var typeName in new[]{"Chat","Console","TextInput","Menu"})
            {
                var t=AccessTools.TypeByName(typeName);
                var m=t==null?null:AccessTools.Method(t,"IsVisible",Type.EmptyTypes);
                if(m!=null&&m.IsStatic&&m.ReturnType==typeof(bool)&&(bool)m.Invoke(null,null))return true;
            }
            return false;
        }

        void Patch(MethodBase target,string pre=null,string post=null,string trans=null,string fin=null)
        {
            HarmonyMethod H(string n)=>n==null?null:new HarmonyMethod(typeof(Patches),n);
            // A missing target throws so that Start rolls back every patch.
            if(target==null)throw new MissingMethodException("Required patch target missing");
            harmony.Patch(target,H(pre),H(post),H(trans),H(fin));
        }
        void InstallCore()
        {
            Patch(AccessTools.Method(typeof(Container),"Awake"),null,"ContainerAwake");
            // Both Load overloads are bracketed, with the exit step as a finalizer so the counter
            // is restored even if loading throws.
            foreach(var m in MethodLookup.InventoryLoadMethods(typeof(Inventory)))Patch(m,"LoadEnter",null,null,"LoadExit");
            Patch(AccessTools.Method(typeof(Inventory),"FindEmptySlot"),null,null,"EmptySlots");
            Patch(AccessTools.Method(typeof(Inventory),"FindFreeStackItem"),null,null,"StackReads");
            Patch(AccessTools.Method(typeof(Inventory),"FindFreeStackSpace"),null,null,"StackReads");
            Patch(AccessTools.Method(typeof(Inventory),"AddItem",new[]{typeof(ItemDrop.ItemData),typeof(int),typeof(int),typeof(int),typeof(bool)}),"AddAt");
            var posType=PosField.FieldType;
            Patch(AccessTools.Method(typeof(Inventory),"AddItem",new[]{typeof(ItemDrop.ItemData),posType}),"AddPos");
            Patch(AccessTools.Method(typeof(InventoryGrid),"DropItem"),"Drop");
            // The exit step is a finalizer, so Manual is decremented even when the GUI handler
            // throws.
            foreach(var n in new[]{"OnSelectedItem","OnRightClickItem","OnDropOutside","OnReleasedItem"})
                Patch(AccessTools.Method(typeof(InventoryGui),n),"ManualEnter",null,null,"ManualExit");
            Patch(AccessTools.Method(typeof(Container),"RPC_TakeAllResponse"),"AutoEnter",null,null,"AutoExit");
            Patch(AccessTools.Method(typeof(Inventory),"MoveAll"),null,null,"MoveAllReads");
            Patch(AccessTools.Method(typeof(Inventory),"StackAll"),null,null,"FilterReads");
            Patch(AccessTools.Method(typeof(InventoryGrid),"UpdateGui"),null,"Draw");
        }
        void InstallQss(Assembly a)
        {
            foreach(var key in new[]{"SortModule.SortInternal","QuickStackModule.DoQuickStack","RestockModule.DoRestock","RestockModule.RestockFromThisContainer","StoreTakeAllModule.MoveAllItemsInOrder","TrashModule.QuickTrash"})
            {
                var p=key.Split('.');var m=AccessTools.Method(a.GetType("QuickStackStore."+p[0],true),p[1]);
                // Only the sort also gets a ValidateSort prefix.
                Patch(m,key=="SortModule.SortInternal"?"ValidateSort":null,null,"FilterReads");
                Logger.LogInfo("Protected QSS "+key);
            }
            Patch(AccessTools.Method(a.GetType("QuickStackStore.SortModule",true),"GetAllowedSlots"),null,"AllowedSlots");
        }
    }

    internal static class Overlay
    {
        /// <summary>
        /// After one exception the overlay stays off for the rest of the session instead of logging
        /// every frame.
        /// </summary>
        static Type imageType; static Sprite lockSprite; static bool failed;
        static readonly Color Cyan=new Color(.25f,.85f,.95f,.8f);
        static Component Image(string name,Transform parent,Vector2 min,Vector2 max,Vector2 offsetMin,Vector2 offsetMax,Color color)
        {
            var go=new GameObject(name,typeof(RectTransform));var r=(RectTransform)go.transform;r.SetParent(parent,false);
            r.anchorMin=min;r.anchorMax=max;r.offsetMin=offsetMin;r.offsetMax=offsetMax;var img=go.AddComponent(imageType);
            Set(img,"color",color);Set(img,"raycastTarget",false);return img;
        }
        static void Set(object obj,string p,object v)=>obj.GetType().GetProperty(p).SetValue(obj,v,null);
        static void Init()
        {
            imageType=Type.GetType("UnityEngine.UI.Image, UnityEngine.UI",true);
            // Point filtering keeps the small pixel lock sharp when it is scaled.
            var t=new Texture2D(16,20,TextureFormat.RGBA32,false){filterMode=FilterMode.Point};
            for(int y=0;y<20;y++)for(int x=0;x<16;x++)
            {
                bool shackle=x>=2&&x<=13&&y>=1&&y<=11,body=y>=11&&y<=18&&x>=4&&x<=11&&(x<=5||x>=10||y>=17),key=x>=7&&x<=8&&y>=4&&y<=8;
                t.SetPixel(x,y,(shackle||body)&&!key?new Color(1,.8f,.25f,1):Color.clear);
            }
            t.Apply();lockSprite=Sprite.Create(t,new Rect(0,0,16,20),new Vector2(.5f,.5f));
        }
        public static void Draw(InventoryGrid grid)
        {
            if(failed)return;
            try
            {
                var inv=grid.GetInventory();if(inv==null)return;if(imageType==null)Init();
                var rules=Plugin.Rules(inv);var elements=(System.Collections.IList)Plugin.Field(grid,"m_elements");
                for(int i=0;i<elements.Count;i++)
                {
                    Component element=(Component)elements[i];var p=Plugin.Call(grid,"GetElementPos",element);
                    int x=Plugin.X(p),y=Plugin.Y(p);string id;bool locked=rules.Slots.TryGetValue(RuleBook.Key(x,y),out id);
                    var root=element.transform.Find("SlotAnchorOverlay");
                    // The overlay is hidden rather than destroyed, so a relock reuses it by its
                    // child name.
                    if(!locked){if(root)root.gameObject.SetActive(false);continue;}
                    if(!root)
                    {
                        var rootGo=new GameObject("SlotAnchorOverlay",typeof(RectTransform));var r=(RectTransform)rootGo.transform;
                        r.SetParent(element.transform,false);r.anchorMin=Vector2.zero;r.anchorMax=Vector2.one;r.offsetMin=new Vector2(2,2);r.offsetMax=new Vector2(-2,-2);root=r;
                        Image("Ghost",root,Vector2.zero,Vector2.one,new Vector2(6,6),new Vector2(-6,-6),new Color(1,1,1,.25f));
                        // Each border is a 2 px strip along one edge of the inset root.
                        Image("Top",root,new Vector2(0,1),Vector2.one,new Vector2(0,-2),Vector2.zero,Cyan);Image("Bottom",root,Vector2.zero,new Vector2(1,0),Vector2.zero,new Vector2(0,2),Cyan);
                        Image("Left",root,Vector2.zero,new Vector2(0,1),Vector2.zero,new Vector2(2,0),Cyan);Image("Right",root,new Vector2(1,0),Vector2.one,new Vector2(-2,0),Vector2.zero,Cyan);
                        // The lock is anchored to the top-right corner. Offsets of -17..-1 by
                        // -21..-1 give a 16×20 box inset 1 px, which matches the sprite size.
                        var lock_=Image("Lock",root,new Vector2(1,1),Vector2.one,new Vector2(-17,-21),new Vector2(-1,-1),Color.white);Set(lock_,"sprite",lockSprite);
                    }
                    // The overlay is moved last each update so it draws above the item icon.
                    root.gameObject.SetActive(true);root.SetAsLastSibling();var ghost=root.Find("Ghost");bool empty=inv.GetItemAt(x,y)==null;ghost.gameObject.SetActive(empty);
                    // The ghost is shown only for an empty slot whose prefab can be resolved.
                    if(empty&&ObjectDB.instance){var prefab=ObjectDB.instance.GetItemPrefab(id);var item=prefab?prefab.GetComponent<ItemDrop>():null;var gi=ghost.GetComponent(imageType);Set(gi,"sprite",item?item.m_itemData.GetIcon():null);ghost.gameObject.SetActive(item!=null);}
                }
            }catch(Exception e){failed=true;Debug.LogError("Slot Anchor overlay failed: "+e);}
        }
    }

    public static class MethodLookup
    {
        public static MethodInfo Exact(Type type,string name,params string[] parameters)
        {
            var found=type.GetMethods(BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly)
                .Where(m=>m.Name==name&&m.GetParameters().Select(p=>p.ParameterType.FullName).SequenceEqual(parameters)).ToArray();
            // Exactly one match is required. An overload added or removed fails loudly instead of
            // patching the wrong method.
            if(found.Length!=1)throw new MissingMethodException(type.FullName,name+"("+string.Join(",",parameters)+"): expected one match, found "+found.Length);
            return found[0];
        }
        public static MethodInfo[] InventoryLoadMethods(Type inventory)=>new[]
        {
            Exact(inventory,"Load","ZPackage"),
            Exact(inventory,"Load","ZPackage","System.Boolean")
        };
    }

    public static class Instrumentation
    {
        public static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> ListReads(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> src,System.Reflection.FieldInfo field,System.Reflection.MethodInfo getAll,System.Reflection.MethodInfo replacement)
        {int count=0;foreach(var c in src){if((c.opcode==System.Reflection.Emit.OpCodes.Ldfld&&Equals(c.operand,field))||c.Calls(getAll)){c.opcode=System.Reflection.Emit.OpCodes.Call;c.operand=replacement;count++;}yield return c;}
         if(count==0)throw new System.InvalidOperationException("Inventory list pattern missing");}
        public static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> EmptySlots(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> src,System.Reflection.MethodInfo getAt,System.Reflection.MethodInfo replacement)
        {int count=0;foreach(var c in src){if(c.Calls(getAt)){c.opcode=System.Reflection.Emit.OpCodes.Call;c.operand=replacement;count++;}yield return c;}
         // The replacement must take (Inventory, int, int) to match the instance call's stack. Any
         // count other than two aborts the install.
         if(count!=2)throw new System.InvalidOperationException("FindEmptySlot changed; expected 2 probes, got "+count);}
    }
}
