/*
 * Shows a horizontally scrolling row of avatar cards, one per person, only while more than one
 * person is given. Render keys cards by person id: it removes cards whose id is gone, creates
 * cards for new ids, and refreshes size, photo, initials and name on each card in place. The
 * content grid's minimum width follows the viewport, so the centred row stays centred when it is
 * narrower than the view.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Windows; using System.Windows.Controls; using System.Windows.Media; using Newtonsoft.Json.Linq; using Cyvitec.Windows.Controls; namespace Cyvitec.Wpf { public sealed class MultiStageStrip:ScrollViewer{ public int SpeakerCount { get; private set; } private readonly Grid content=new Grid(); private readonly StackPanel line=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center}; private readonly Dictionary<string,Tuple<StackPanel,AvatarView,RosterText>> cards=new Dictionary<string,Tuple<StackPanel,AvatarView,RosterText>>(); public MultiStageStrip(){ HorizontalScrollBarVisibility=ScrollBarVisibility.Auto; VerticalScrollBarVisibility=ScrollBarVisibility.Disabled; PanningMode=PanningMode.HorizontalOnly; content.Children.Add(line); Content=content; Visibility=Visibility.Collapsed; ScrollChanged+=(s,e)=>{ if(Math.Abs(content.MinWidth-ViewportWidth)>.5) content.MinWidth=Math.Max(0,ViewportWidth); }; }
 public bool Render(JObject[] people,double size,Func<string,string> mediaUrl,Action<JObject> open){
  // With zero or one person, the strip hides, drops every card and returns false.
  SpeakerCount=people.Length; var visible=people.Length>1; Visibility=visible?Visibility.Visible:Visibility.Collapsed; if(!visible){ line.Children.Clear(); cards.Clear(); return false; }
  var ids=new HashSet<string>(people.Select(p=>(string)p["id"])); foreach(var id in cards.Keys.Where(id=>!ids.Contains(id)).ToArray()){ line.Children.Remove(cards[id].Item1); cards.Remove(id); }
  // New cards are appended at the end, so existing cards keep their place even when the order of
  // people changes. People with a null or empty id are skipped. The click handler reads the
  // panel's Tag at click time, so it opens the latest person object.
  foreach(var person in people){ var id=(string)person["id"]; var name=(string)person["displayName"]??id; if(string.IsNullOrEmpty(id)) continue; Tuple<StackPanel,AvatarView,RosterText> card; if(!cards.TryGetValue(id,out card)){ var panel=new StackPanel{Margin=new Thickness(6,12,6,0)}; var avatar=new AvatarView{HorizontalAlignment=HorizontalAlignment.Center, IsTalking=false}; var text=new RosterText{FontSize=16,FontWeight=FontWeights.Bold,Foreground=Brushes.White,Height=21,TextAlignment=TextAlignment.Center,AutoScroll=false,Margin=new Thickness(0,7,0,0),TextTrimming=TextTrimming.CharacterEllipsis}; panel.Children.Add(avatar); panel.Children.Add(text); card=Tuple.Create(panel,avatar,text); cards[id]=card; line.Children.Add(panel); avatar.MouseLeftButtonUp+=(s,e)=>{ var current=panel.Tag as JObject; if(current!=null) open(current); }; }
   // Initials take the first text element, so a surrogate pair or a combining sequence stays
   // whole.
   card.Item1.Tag=person; card.Item1.Width=size+24; card.Item2.Width=card.Item2.Height=size; card.Item2.Initials=string.IsNullOrEmpty(name)?"?":StringInfo.GetNextTextElement(name); card.Item2.PhotoUrl=mediaUrl((string)person["avatarUrl"]); card.Item2.ToolTip="Pemancar "+name; card.Item3.Text=name; }
  return true; } }
}
