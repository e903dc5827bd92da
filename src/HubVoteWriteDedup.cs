/*
 * Skips another loaded plugin's vote save when no vote has changed since the last save. Install
 * patches that plugin's StoreVotes so that, after its first call through an orig_OnVotesUpdated
 * delegate, ShouldWrite decides whether to go on or return early. ShouldWrite keeps a per-user
 * byte snapshot of the vote values and counts each decision.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RoR2;
namespace RiskHub;
public static class HubVoteWriteDedup { static Type pluginType; static FieldInfo votesField, valueField; static readonly Dictionary<LocalUser,byte[]> previous=new Dictionary<LocalUser,byte[]>(); public static int Skipped, Allowed;
 /// <summary>
 /// Does nothing if the plugin type or its StoreVotes method can't be found.
 /// </summary>
 public static void Install(Harmony harmony){ pluginType=AccessTools.TypeByName("LobbyVotesSaveRedux.Plugin"); if(pluginType==null)return; var target=AccessTools.Method(pluginType,"StoreVotes"); if(target==null)return; harmony.Patch(target, transpiler:new HarmonyMethod(typeof(HubVoteWriteDedup),nameof(AfterNative))); }
 /// <summary>
 /// Only the first matching Invoke gets the check. A false result branches to a ret appended after
 /// all original instructions.
 /// </summary>
 static IEnumerable<CodeInstruction> AfterNative(IEnumerable<CodeInstruction> original, ILGenerator generator){ Label end=generator.DefineLabel(); bool inserted=false; foreach(var instruction in original){ yield return instruction; var method=instruction.operand as MethodInfo; if(!inserted && method!=null && method.Name=="Invoke" && method.DeclaringType.Name=="orig_OnVotesUpdated"){ inserted=true; yield return new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(HubVoteWriteDedup),nameof(ShouldWrite))); yield return new CodeInstruction(OpCodes.Brfalse,end);} } var ret=new CodeInstruction(OpCodes.Ret); ret.labels.Add(end); yield return ret; }
 /// <summary>
 /// Returns true when inactive (clearing the snapshot), when the cache can't be read, or on any
 /// exception. A new user or a changed array length makes a fresh zeroed snapshot and counts as a
 /// change. Users that drop out of the cache stay in the snapshot. Example: prior [1,0] and current
 /// [1,2] give a change at index 1, so Allowed goes up.
 /// </summary>
 public static bool ShouldWrite(){ if(!Plugin.Active){previous.Clear();return true;} try{ if(votesField==null) votesField=AccessTools.Field(pluginType,"VotesCacheField").GetValue(null) as FieldInfo; if(valueField==null) valueField=AccessTools.Field(pluginType,"InternalValueField").GetValue(null) as FieldInfo; var cache=votesField!=null?votesField.GetValue(null) as IDictionary:null; if(cache==null||valueField==null)return true; bool changed=false; foreach(DictionaryEntry entry in cache){ var player=entry.Key as LocalUser; var votes=entry.Value as Array; if(player==null||votes==null)continue; if(!previous.TryGetValue(player,out byte[] prior)||prior.Length!=votes.Length){prior=new byte[votes.Length];previous[player]=prior;changed=true;} for(int i=0;i<votes.Length;i++){ byte value=(byte)valueField.GetValue(votes.GetValue(i)); if(prior[i]!=value){prior[i]=value;changed=true;} } } if(changed)Allowed++;else Skipped++; return changed; }catch{return true;} }
}
