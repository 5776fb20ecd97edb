using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
public static class ModernEpicStackBridge {
    static readonly string[] fields={"_shard","_rune","_magic","_material"};
    static readonly string[] methods={"IsShardStone","IsRunestone","IsMagicItem","IsMagicCraftingMaterial"};
    static Func<ItemDrop.ItemData,bool>[] classifiers;
    static Func<ItemDrop.ItemData,ItemDrop.ItemData,bool> canStack;
    static FieldInfo[] targets;
    static FieldInfo mergeTarget;
    public static void Install(Harmony h,BepInEx.Logging.ManualLogSource logger){
        PluginInfo slots,loot;
        if(!Chainloader.PluginInfos.TryGetValue("randyknapp.mods.epicloot",out loot)||!Chainloader.PluginInfos.TryGetValue("sighsorry.InventorySlots",out slots))return;
        if((Version)slots.Metadata.Version!=new Version(1,6,25)||((Version)loot.Metadata.Version!=new Version(0,15,4)&&(Version)loot.Metadata.Version!=new Version(0,15,5)))return;
        try{
            Type slotType=slots.Instance.GetType(),stackType=slotType.GetNestedType("EpicLootStackingApi",BindingFlags.NonPublic);
            if(stackType==null)throw new MissingMemberException("EpicLootStackingApi");
            Type loot1=loot.Instance.GetType().Assembly.GetType("EpicLoot.API",true);
            classifiers=new Func<ItemDrop.ItemData,bool>[4];targets=new FieldInfo[4];
            for(int i=0;i<4;i++){MethodInfo api=AccessTools.Method(loot1,methods[i],new[]{typeof(ItemDrop.ItemData)});
                targets[i]=AccessTools.Field(stackType,fields[i]);
                if(api==null||api.ReturnType!=typeof(bool)||!api.IsStatic||targets[i]==null||targets[i].FieldType!=typeof(Func<ItemDrop.ItemData,bool>))throw new MissingMemberException(methods[i]);
                classifiers[i]=(Func<ItemDrop.ItemData,bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData,bool>),api);}
            Type item=loot.Instance.GetType().Assembly.GetType("EpicLoot.MagicItemData",true);
            canStack=(Func<ItemDrop.ItemData,ItemDrop.ItemData,bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData,ItemDrop.ItemData,bool>),AccessTools.Method(item,"StacksWith",new[]{typeof(ItemDrop.ItemData),typeof(ItemDrop.ItemData)}));
            mergeTarget=AccessTools.Field(stackType,"_merge");
            if(mergeTarget==null||mergeTarget.FieldType!=typeof(Func<ItemDrop.ItemData,ItemDrop.ItemData,Dictionary<string,string>>))throw new MissingMemberException("_merge");
            h.Patch(AccessTools.Constructor(stackType,new[]{typeof(Assembly)}),new HarmonyMethod(typeof(ModernEpicStackBridge),"Initialize"),null,null,null,null);
            AccessTools.Method(slotType,"InitializeEpicLootStacking",Type.EmptyTypes).Invoke(null,null);
            logger.LogInfo("Recovered InventorySlots EpicLoot material stacking; unequal custom metadata remains protected.");
        }catch(Exception e){logger.LogWarning("Modern EpicLoot stacking bridge not applied: "+e.GetBaseException().Message);}
    }
    public static bool Initialize(object __instance){
        for(int i=0;i<4;i++)targets[i].SetValue(__instance,classifiers[i]);
        mergeTarget.SetValue(__instance,new Func<ItemDrop.ItemData,ItemDrop.ItemData,Dictionary<string,string>>(MergeIdentical));
        return false;
    }
    public static Dictionary<string,string> MergeIdentical(ItemDrop.ItemData source,ItemDrop.ItemData target){
        if(source==null||target==null||!canStack(source,target))return null;
        Dictionary<string,string> left=source.m_customData,right=target.m_customData;
        int leftCount=left==null?0:left.Count,rightCount=right==null?0:right.Count;
        if(leftCount!=rightCount)return null;
        if(left!=null)foreach(KeyValuePair<string,string> entry in left){string value;if(right==null||!right.TryGetValue(entry.Key,out value)||!string.Equals(value,entry.Value,StringComparison.Ordinal))return null;}
        return new Dictionary<string,string>();
    }
}
