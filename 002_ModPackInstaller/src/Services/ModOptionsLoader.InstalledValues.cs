/*
 * Reads back, from JSON files under a root path, which state of a mod option is currently
 * installed: whether a toggle is on and which choice is selected. Each reader first sets its out
 * value to the option's factory default, so a false return still leaves that default in place.
 * Target documents are loaded through LoadTargetDocument, which shares one document cache and a
 * running count of loaded files across calls. A toggle whose Id equals one fixed key skips its
 * actions and reads one settings file directly; every other option is judged by comparing the
 * values its actions write against what is on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;	
using System.Text.Json.Nodes;
using n86c2722fdb5da4b7c7b6;
using n88e583fe8cfea1f79442;

namespace ModPackInstaller.Services;

public static partial class ModOptionsLoader
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool TryReadToggleState(ModOptionItem option, string rootPath, string gameVersion, IDictionary<string, JsonObject> documentCache, ref int loadedFileCount, out bool isEnabled)
    {
        // Set before any check so that every early false return leaves the factory value in
        // isEnabled.
        isEnabled = option.FactoryToggleValue;
        if (string.Equals(option.Id, string.Intern(t8d4df290ad95be0d7afc.m23a219d003e36fe51c3f(tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(186290966,944351075,40031499,1132364699))), StringComparison.Ordinal))
        {
            // The settings path is built from fixed segments under rootPath; gameVersion plays no
            // part in this branch.
            string settingsPath=Path.Combine(rootPath,string.Intern(t8d4df290ad95be0d7afc.m23a219d003e36fe51c3f(tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(601386572,44793947,1214443151,1692496408))),string.Intern(t8d4df290ad95be0d7afc.m23a219d003e36fe51c3f(tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(1755640086,2050048312,1378533300,843283853))),string.Intern(t8d4df290ad95be0d7afc.m23a219d003e36fe51c3f(tee2a89301df33b8ec44a.mf58933d7a348d0dd59a7(1404754871,1681397846,1367185619,2141846412))),string.Intern(t8d4df290ad95be0d7afc.m23a219d003e36fe51c3f(tee2a89301df33b8ec44a.mdd2b0f8c833c1c87c33d(1208738815,835898653,1210865718,1029269627))));
            if (!File.Exists(settingsPath))
            {
                return false;
            }
            try
            {
                string json=File.ReadAllText(settingsPath);
                JsonObject? document;
                JsonNode? valueNode;
                // The parse is lenient: comments are skipped and trailing commas are accepted.
                JsonDocumentOptions parseOptions=new JsonDocumentOptions{CommentHandling=JsonCommentHandling.Skip,AllowTrailingCommas=true};
                document=JsonNode.Parse(json,default,parseOptions) as JsonObject;
                if(document==null){
                    return false;
                }
                // The counter is bumped only once the file parses as a JSON object, even if none
                // of the keys below is present.
                loadedFileCount=loadedFileCount+1;
                // Three keys are tried in order and the first non-null node wins; a key that is
                // missing or holds JSON null both give null here.
                JsonNode? found=document[string.Intern(t8d4df290ad95be0d7afc.m23a219d003e36fe51c3f(tee2a89301df33b8ec44a.mdd2b0f8c833c1c87c33d(1645544512,144309742,2088633402,2189050076)))];
                if(found==null){
                    found=document[string.Intern(t8d4df290ad95be0d7afc.m23a219d003e36fe51c3f(tee2a89301df33b8ec44a.mf58933d7a348d0dd59a7(361926258,454186699,375876615,2001214258)))];
                    if(found==null){
                        found=document[string.Intern(t8d4df290ad95be0d7afc.m23a219d003e36fe51c3f(tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(1285164134,150955478,1802138257,364683595)))];
                    }
                }
                valueNode=found;
                if (valueNode == null)
                {
                    return false;
                }
                // A non-boolean value throws here, so the catch returns false and isEnabled keeps
                // the factory value.
                isEnabled = valueNode.GetValue<bool>();
                return true;
            }
            catch
            {
                return false;
            }
        }
        // Only actions that pass IsReadableToggleAction count; if none pass, the state is unknown.
        List<ModOptionActionItem> actions=option.Actions.Where(IsReadableToggleAction).ToList();
        if(actions.Count==0){
            return false;
        }
        if(actions.Count==1){
            ModOptionActionItem action=actions[0];
            JsonObject? target=LoadTargetDocument(rootPath,action.Target,gameVersion,documentCache,ref loadedFileCount);
            if(target==null){
                return false;
            }
            JsonNode? node=GetNodeAtPath(target,action.Path);
            if(node==null){
                return false;
            }
            // ValueWhenTrue is checked first, so a node equal to both expected values reads as
            // enabled. When neither matches, the raw value is read as a bool.
            if(action.ValueWhenTrue!=null&&JsonNode.DeepEquals(node,action.ValueWhenTrue)){
                isEnabled=true;
                return true;
            }
            if(action.ValueWhenFalse!=null&&JsonNode.DeepEquals(node,action.ValueWhenFalse)){
                isEnabled=false;
                return true;
            }
            try{
                isEnabled=node.GetValue<bool>();
                return true;
            }catch{
                return false;
            }
        }
        // With several actions all must agree. For example, if one node reads true and another
        // reads false, neither flag survives and the method returns false.
        bool allTrue=true;
        bool allFalse=true;
        foreach(ModOptionActionItem action in actions){
            JsonObject?target=LoadTargetDocument(rootPath,action.Target,gameVersion,documentCache,ref loadedFileCount);
            JsonNode?node=target!=null?GetNodeAtPath(target,action.Path):null;
            if(node==null){
                return false;
            }
            bool matchesTrue=action.ValueWhenTrue!=null&&JsonNode.DeepEquals(node,action.ValueWhenTrue);
            bool matchesFalse=action.ValueWhenFalse!=null&&JsonNode.DeepEquals(node,action.ValueWhenFalse);
            // The raw bool is used only when no explicit expected value exists; an explicit value
            // that does not match gives no fallback.
            if(!matchesTrue&&action.ValueWhenTrue==null){
                try{
                    matchesTrue=node.GetValue<bool>();
                }catch{
                }
            }
            if(!matchesFalse&&action.ValueWhenFalse==null){
                try{
                    matchesFalse=!node.GetValue<bool>();
                }catch{
                }
            }
            allTrue&=matchesTrue;
            allFalse&=matchesFalse;
        }
        // If a node matched both expected values, allTrue wins.
        if(allTrue){
            isEnabled=true;
            return true;
        }
        if(allFalse){
            isEnabled=false;
            return true;
        }
        // A mixed state returns false and leaves the factory default in isEnabled.
        return false;
    }
    static bool TryReadSelectedChoice(ModOptionItem option, string rootPath, string gameVersion, IDictionary<string, JsonObject> documentCache, ref int loadedFileCount, out string selectedChoiceId)
    {
        // Left as the factory choice whenever no choice matches.
        selectedChoiceId = option.FactorySelectedChoiceId;
        // Choices are tested in list order and the first full match wins; a choice with no
        // readable actions is skipped, so it can never be reported as selected.
        foreach(ModOptionChoiceItem choice in option.Choices){
            List<ModOptionActionItem> actions=choice.Actions.Where(IsReadableChoiceAction).ToList();
            if(actions.Count==0){
                continue;
            }
            bool allMatch=true;
            foreach(ModOptionActionItem action in actions){
                JsonObject?target=LoadTargetDocument(rootPath,action.Target,gameVersion,documentCache,ref loadedFileCount);
                if(target==null){
                    allMatch=false;
                    break;
                }
                JsonNode?node=GetNodeAtPath(target,action.Path);
                // A missing node counts as a mismatch, and one mismatch stops the checks for that
                // choice.
                if(node==null||!JsonNode.DeepEquals(node,action.Value)){
                    allMatch=false;
                    break;
                }
            }
            if(allMatch){
                selectedChoiceId=choice.Id;
                return true;
            }
        }
        // Reached when no choice matched all its actions.
        return false;
    }
}
