/*
 * Recursively walks a shape tree and adds fonts from text shapes to the caller's dictionary, keyed
 * by name and style, while the list keeps first-seen key order.
 */
using System;
using System.Collections.Generic;

namespace RenteLor {
  public static partial class AiFloat {
    // Collect distinct fonts (name + style) across a shape tree, descending into
    // group shapes; each text shape counts once for the font of its story.
    private static void CollectFonts(dynamic s,Dictionary<string,FontEntry> agg,List<string> order){
      if(s==null)return;
      // A shape whose Type cannot be read is skipped, along with any children.
      int t; try{ t=(int)s.Type; }catch{ return; }
      if(t==6){
        string nm="",st="";double sz=0;
        try{
          dynamic dfont=null;
          // If the story-wide font cannot be read, the first character's font is used instead.
          try{ dfont=s.Text.Story.Font; }catch{ dfont=s.Text.Story.Characters.Item(1).Font; }
          try{nm=Convert.ToString(dfont.Name).Trim();}catch{}
          try{st=Convert.ToString(dfont.Style).Trim();}catch{}
          try{sz=Math.Round((double)dfont.Size);}catch{}
        }catch{}
        // A text shape with no readable font name is not counted.
        if(nm.Length==0)return;
        string key=nm+"|"+st;
        FontEntry e;
        // Sizes are rounded, so 12 then 14 marks SizeMixed, while a size of 0 never does.
        if(!agg.TryGetValue(key,out e)){e=new FontEntry();e.Name=nm;e.Style=st;e.Size=sz;agg[key]=e;order.Add(key);}
        else{ if(e.Size>0 && sz>0 && Math.Abs(e.Size-sz)>0.5){ e.SizeMixed=true; } }
        e.N++;
      }else if(t==7){
        // Items are numbered from 1. An unreadable item is skipped, but a failed Shapes or Count
        // read abandons the whole group.
        try{ dynamic shapes=s.Shapes; int n=(int)shapes.Count; for(int i=1;i<=n;i++){ object sh=null; try{sh=shapes.Item(i);}catch{continue;} CollectFonts(sh,agg,order); } }catch{}
      }
    }

  }
}
