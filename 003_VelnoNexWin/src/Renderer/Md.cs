using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls;

namespace VelnoNex.Win;
public static class Md {
  public static FlowDocument ToDoc(string md, double fontSize=15) {
    var doc = new FlowDocument { FontSize=fontSize, PagePadding=new Thickness(0) };
    // CRLF is normalized so that Split leaves no trailing '\r' on any line. Null input yields one
    // empty line, which becomes one blank paragraph.
    var lines = (md ?? "").Replace("\r\n","\n").Split('\n');
    bool inCode=false; var code=new List<string>();
    foreach (var raw0 in lines) {
      var raw = raw0 ?? "";
      // A fence line flips code mode, and closing a fence flushes the collected lines as a single
      // block. Any text on the fence line itself, such as a language tag, is dropped.
      if (raw.TrimStart().StartsWith("```")) { if(inCode){doc.Blocks.Add(CodeBlock(code,fontSize)); code.Clear();} inCode=!inCode; continue; }
      if (inCode) { code.Add(raw); continue; }
      // A blank line becomes an empty paragraph that only adds vertical space.
      var line=raw.Trim(); if(line.Length==0){doc.Blocks.Add(new Paragraph{Margin=new Thickness(0,0,0,4)});continue;}
      if(Regex.IsMatch(line,@"^(-{3,}|\*{3,}|_{3,})$")){doc.Blocks.Add(new Paragraph(new Run(new string('─',24))){Foreground=System.Windows.Media.Brushes.Gray,Margin=new Thickness(0,4,0,6)});continue;}
      // Heading size grows by max(1,7-n)*1.2. At 15, "# T" gives 15+6*1.2=22.2 and "###### T"
      // gives 15+1*1.2=16.2.
      var h=Regex.Match(line,@"^(#{1,6})\s+(.*)$"); if(h.Success){int n=h.Groups[1].Value.Length;var p=new Paragraph{FontSize=fontSize+Math.Max(1,7-n)*1.2,FontWeight=FontWeights.Bold};AddInline(p,h.Groups[2].Value,fontSize);doc.Blocks.Add(p);continue;}
      // TrimStart removes every leading '>' and space, so nested quotes render at one indent
      // level.
      if(line.StartsWith(">")){var p=new Paragraph{Foreground=System.Windows.Media.Brushes.Gray,Margin=new Thickness(12,0,0,4)};AddInline(p,line.TrimStart('>',' '),fontSize);doc.Blocks.Add(p);continue;}
      var bullet=Regex.Match(line,@"^[-*+]\s+(.*)$"); if(bullet.Success){var p=new Paragraph{Margin=new Thickness(14,0,0,3)};p.Inlines.Add(new Run("• "));AddInline(p,bullet.Groups[1].Value,fontSize);doc.Blocks.Add(p);continue;}
      // The number is always shown followed by ".", even when the source used ")".
      var num=Regex.Match(line,@"^(\d+)[.)]\s+(.*)$"); if(num.Success){var p=new Paragraph{Margin=new Thickness(14,0,0,3)};p.Inlines.Add(new Run(num.Groups[1].Value+". "));AddInline(p,num.Groups[2].Value,fontSize);doc.Blocks.Add(p);continue;}
      var para=new Paragraph{Margin=new Thickness(0,0,0,5)}; AddInline(para,line,fontSize); doc.Blocks.Add(para);
    }
    // A fence left open at the end still emits its lines, but an open fence with no lines emits
    // nothing.
    if(inCode&&code.Count>0)doc.Blocks.Add(CodeBlock(code,fontSize));
    return doc;
  }
  /// <summary>
  /// Code text is 1.5 smaller than body text, but never below 11.
  /// </summary>
  static Paragraph CodeBlock(List<string> lines,double fontSize){return new Paragraph{FontFamily=new FontFamily("Consolas, Courier New"),FontSize=Math.Max(11,fontSize-1.5),Margin=new Thickness(10,2,2,6),Inlines={new Run(string.Join("\n",lines))}};}
  static void AddInline(Paragraph p,string text,double fontSize){
    // The order of alternatives matters: ** is tried before *, so "**a**" is bold rather than
    // italic. The content sits in groups 2, 4, 6/7, 9 and 11.
    var pattern=new Regex(@"(\*\*(.+?)\*\*)|(`([^`]+)`)|(\[(.+?)\]\((.+?)\))|(\*(.+?)\*)|(_(.+?)_)",RegexOptions.Singleline);
    int last=0;
    foreach(Match m in pattern.Matches(text??"")){
      // Text between the previous match and this one is added as a plain run.
      if(m.Index>last)p.Inlines.Add(new Run((text??"").Substring(last,m.Index-last)));
      // Exactly one content group succeeds per match. A link gets its NavigateUri from SafeUri,
      // and its click handler passes the raw URL text to UiKit.GoOrRun.
      if(m.Groups[2].Success)p.Inlines.Add(new Run(m.Groups[2].Value){FontWeight=FontWeights.Bold});
      else if(m.Groups[4].Success)p.Inlines.Add(new Run(m.Groups[4].Value){FontFamily=new FontFamily("Consolas, Courier New")});
      else if(m.Groups[6].Success){var url=m.Groups[7].Value;var link=new Hyperlink(new Run(m.Groups[6].Value)){NavigateUri=SafeUri(url)};try{link.Click+=(s2,e2)=>UiKit.GoOrRun("@open_browser",url,null);}catch{}p.Inlines.Add(link);}
      else if(m.Groups[9].Success)p.Inlines.Add(new Run(m.Groups[9].Value){FontStyle=FontStyles.Italic});
      else if(m.Groups[11].Success)p.Inlines.Add(new Run(m.Groups[11].Value){FontStyle=FontStyles.Italic});
      // This moves past the match so the next gap starts after it.
      last=m.Index+m.Length;
    }
    // Any text after the last match is added as a plain run.
    if(last<(text??"").Length)p.Inlines.Add(new Run((text??"").Substring(last)));
  }
  /// <summary>
  /// A relative or malformed URL makes the Uri constructor throw, so null is returned instead.
  /// </summary>
  static Uri SafeUri(string u){try{return new Uri(u);}catch{return null;}}
  /// <summary>
  /// Fenced code is removed first so markup inside it is never unwrapped. ** is stripped before *
  /// for the same reason as in AddInline. Links keep only their text, bullets become "• ", and
  /// quotes and numbering are left unchanged.
  /// </summary>
  public static string Strip(string md){ return Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(md??"","```.*?```","",RegexOptions.Singleline),@"^(#{1,6})\s+","",RegexOptions.Multiline),@"^\s*[-*+]\s+","• ",RegexOptions.Multiline),@"\*\*(.+?)\*\*","$1"),@"\*(.+?)\*","$1"),@"_(.+?)_","$1"),@"`([^`]+)`","$1"),@"\[(.+?)\]\((.+?)\)","$1");
  }
}
