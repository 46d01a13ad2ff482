/*
 * Wraps server JSON objects as view rows whose properties compute display strings, brushes and
 * "Visible"/"Collapsed" values from the JSON on every read, with nothing cached. ChannelRow
 * derives its label, count and colours from roomType and transportMode, and holds a People list of
 * UserRow. UserRow derives role badges, VIP styling, restriction icons and metadata that only
 * shows when its key is listed in metadataVisible. UserRow raises PropertyChanged in three cases:
 * when a whole row is replaced, when only counter fields change, or when a talking override
 * changes the dot colour. HomeChannelBadge is a plain holder that UserRow builds for each
 * home-channel chip.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NAudio.Vorbis;
using System.Runtime;
using Newtonsoft.Json.Linq;
namespace Cyvitec.Wpf
{
/// <summary>
/// Label drops the code prefix for the landing room, so code "A1" and name "Lobby" give "A1 ·
/// Lobby", but only "Lobby" when isLandingRoom is true.
/// </summary>
public sealed class ChannelRow{public JObject Data{get;set;}public bool IsActive => (bool?)Data["wpfActive"]==true;public string Slug=>(string)Data["slug"];public string Label=>(((bool?)Data["isLandingRoom"]==true)?"":(string)Data["channelCode"]+" · ")+(string)Data["name"];
public string AccessIcon=>(bool?)Data["channelHome"]==true?"channel-home":"channel-lock";
/// <summary>
/// The access icon shows for home channels and for citizens-only restricted channels, and
/// AccessIcon chooses between the two glyphs.
/// </summary>
public string AccessVisibility=>(bool?)Data["channelHome"]==true||(bool?)Data["citizensOnlyRestricted"]==true?"Visible":"Collapsed";
public string CodeVisibility=>string.IsNullOrEmpty(Code)?"Collapsed":"Visible";
public string Code=>(string)Data["channelCode"]??"";
public string PeopleVisibility=>(bool?)Data["wpfExpanded"]==true?"Visible":"Collapsed";
public string Name=>(string)Data["name"]+((string)Data["roomType"]=="audio_record"?" REC":"");
/// <summary>
/// A blank or whitespace topic falls back to description, then to the slug, then to an empty
/// string, which collapses the topic line.
/// </summary>
public string Topic=>string.IsNullOrWhiteSpace((string)Data["topic"])?((string)Data["description"]??Slug??""):(string)Data["topic"];public string TopicVisibility=>string.IsNullOrWhiteSpace(Topic)?"Collapsed":"Visible";
internal static int DisplayCount(JObject channel)
{
    // The server's occupantCount is preferred, and the length of the occupants array is only the
    // fallback, so the two can disagree.
    int count=(int?)channel?["occupantCount"]??((JArray)(channel?["occupants"]??new JArray())).Count;
    // When Features.BroadcastRoom accepts the channel and hideBroadcasters is set, broadcasters
    // are subtracted once per distinct id. For example, occupantCount 5 with two broadcaster
    // entries sharing one id gives 5 - 1 = 4. The result is clamped at zero.
    if(Features.BroadcastRoom(channel)&&(bool?)channel?["hideBroadcasters"]==true)
        count-=((JArray)(channel["occupants"]??new JArray())).OfType<JObject>().Where(p=>(bool?)p["broadcaster"]==true).Select(p=>(string)p["id"]).Distinct().Count();
    return Math.Max(0,count);
}
/// <summary>
/// Restricted citizens-only channels show no count. Placement maps audio_record rooms to "record"
/// whatever their transportMode is, and otherwise defaults to shared_ptt.
/// </summary>
public string CountLabel=>(bool?)Data["citizensOnlyRestricted"]==true?"":"("+DisplayCount(Data)+")";string Placement=>(string)Data["roomType"]=="audio_record"?"record":(string)Data["transportMode"]??"shared_ptt";
public Brush RowBackground=>ElectronTheme.Channel(Placement);
public string RowBorder=>Placement=="record"||Placement=="dedicated_video"?"#776394":"#4E9299";
public List<UserRow> People{get;set;}=new();
/// <summary>
/// Non-pro channels parse the CodeBackground hex into a new brush on each read, while pro channels
/// use the shared theme pill brush.
/// </summary>
public Brush CodeBrush=>(string)Data["channelTier"]=="pro"?ElectronTheme.ProPill:(Brush)new BrushConverter().ConvertFromString(CodeBackground);
public string CodeForeground=>(string)Data["channelTier"]=="pro"?"#FFEBB8":"#161616";
public string CodeBorder=>(string)Data["channelTier"]=="pro"?"#EFBB4C":"Transparent";public string NameColor=>PlacementColor(false);
public string CodeBackground=>PlacementColor(true);
/// <summary>
/// With code true this returns the pill colour, and with code false the name colour. audio_record
/// overrides transportMode, and shared_ptt or any unknown mode falls to the last yellow/cyan pair.
/// </summary>
string PlacementColor(bool code)=>(string)Data["roomType"]=="audio_record"?(code?"#B57BFF":"#D5BAFF"):((string)Data["transportMode"]??"shared_ptt")switch{"dedicated_audio"=>code?"#80DEEA":"#80CBC4","dedicated_video"=>code?"#B39DDB":"#CE93D8","broadcast"=>code?"#FFB74D":"#FFCC80","event"=>code?"#EF9A9A":"#FF8A80","record"=>code?"#B57BFF":"#D5BAFF",_=>code?"#FACB37":"#42E0EB"};
/// <summary>
/// This counts only the occupants array and ignores occupantCount and the broadcaster rule that
/// DisplayCount applies.
/// </summary>
public string Description=>(((JArray)(Data["occupants"]??new JArray())).Count)+" warga · "+((string)Data["topic"]??(string)Data["description"]);
}
public sealed class HomeChannelBadge{public string Code{get;set;}public string Name{get;set;}public string Slug{get;set;}public bool Active{get;set;}
public string BorderColor=>Active?"#D6FF35":"#51B09D";public string TextColor=>Active?"#D6FF35":"#A4EDDE";public string Tooltip=>"Rumah "+Code+": "+Name;}
public sealed class UserRow:INotifyPropertyChanged{
    public event PropertyChangedEventHandler?PropertyChanged;
    public JObject Data{get;set;}=null!;
    internal void UpdateFrom(UserRow next)
    {
        // Both the JSON and the avatar must match for the update to be skipped. Otherwise the row
        // takes next's data object itself, and a null property name tells bindings to refresh
        // every property.
        if(JToken.DeepEquals(Data,next.Data)&&Avatar==next.Avatar)return;
        Data=next.Data;Avatar=next.Avatar;PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(null));
    }
    /// <summary>
    /// If metadataVisible is missing or not an array, every gated field stays hidden.
    /// </summary>
    bool MetadataAllowed(string key)=>Data["metadataVisible"] is JArray values&&values.Values<string>().Contains(key);
    /// <summary>
    /// An explicit JSON null counts as no value, the same as a missing key.
    /// </summary>
    bool HasMetadataValue(string key)=>Data[key] is not null&&Data[key]!.Type!=JTokenType.Null;
    public string Uid=>MetadataAllowed("userCode")?((string)Data["userCode"]??"").Trim():"";
    public string UidVisibility=>string.IsNullOrEmpty(Uid)?"Collapsed":"Visible";
    public Brush UidBackground=>Busy?ElectronTheme.Gradient(90,"#1E2325","#1E2325"):ElectronTheme.Gradient(90,"#C5E4F5","#7DAFCB","#47748F");
    public string UidForeground=>Busy?"#879292":"#102F43";
    /// <summary>
    /// Chips with blank codes are dropped, and the slug falls back to the code. Duplicate slugs
    /// keep their first entry. Ordering by Active puts inactive chips first (false sorts before
    /// true), then sorts by the first digit run in the code, so "H12" and "H3" sort as 3, 12. Codes
    /// without digits parse to 0. The list is rebuilt on every read, including the reads by
    /// HomeVisibility and HomeSummary.
    /// </summary>
    public IReadOnlyList<HomeChannelBadge> HomeBadges=>MetadataAllowed("homeChannels")
        ?(((Data["homeChannels"]as JArray)??new JArray()).OfType<JObject>()
            .Where(h=>!string.IsNullOrWhiteSpace((string)h["code"]))
            .Select(h=>new HomeChannelBadge{Code=(string)h["code"]!,Name=(string)h["name"]??"",Slug=(string)h["slug"]??(string)h["code"]!,Active=(string)h["slug"]==(string)Data["wpfActiveSlug"]})
            .GroupBy(h=>h.Slug)
            .Select(g=>g.First())
            .OrderBy(h=>h.Active)
            .ThenBy(h=>{int.TryParse(System.Text.RegularExpressions.Regex.Match(h.Code,@"\d+").Value,out int n);return n;})
            .ToArray())
        :Array.Empty<HomeChannelBadge>();
    public string HomeVisibility=>HomeBadges.Count==0?"Collapsed":"Visible";
    public string HomeSummary=>string.Join(" / ",HomeBadges.Select(h=>h.Code+" · "+h.Name));
    public string LikeVisibility=>MetadataAllowed("likes")&&(HasMetadataValue("likeBalance")||HasMetadataValue("likeCount"))?"Visible":"Collapsed";
    public string PointsVisibility=>MetadataAllowed("points")&&HasMetadataValue("points")?"Visible":"Collapsed";
    public string GradeVisibility=>MetadataAllowed("grade")&&HasMetadataValue("grade")?"Visible":"Collapsed";
    /// <summary>
    /// likeBalance wins over likeCount when both are present.
    /// </summary>
    public string LikeText=>LikeVisibility=="Visible"?"♥ "+((long?)Data["likeBalance"]??(long?)Data["likeCount"]??0):"";
    public string PointsText=>PointsVisibility=="Visible"?"★ "+((long?)Data["points"]??0):"";
    public string GradeText=>GradeVisibility=="Visible"?"G "+((long?)Data["grade"]??0):"";
    public string StatsLineVisibility=>LikeVisibility=="Visible"||PointsVisibility=="Visible"||GradeVisibility=="Visible"||!string.IsNullOrWhiteSpace(ProfileStatus)?"Visible":"Collapsed";
    /// <summary>
    /// The signature joins the sorted metadataVisible keys, the uid, compact homeChannels JSON and
    /// the three visibility states, so reordering metadataVisible alone does not change it.
    /// </summary>
    public string MetadataSignature=>string.Join(",",(Data["metadataVisible"]as JArray??new JArray()).Values<string>().OrderBy(value=>value))+"|"+Uid+"|"+(MetadataAllowed("homeChannels")?Data["homeChannels"]?.ToString(Newtonsoft.Json.Formatting.None):"")+"|"+LikeVisibility+"|"+PointsVisibility+"|"+GradeVisibility;
    internal void UpdateCountersFrom(UserRow next)
    {
        bool like=false,points=false,grade=false;
        foreach(string key in new[]{"likeBalance","likeCount","points","grade"})
            if(!JToken.DeepEquals(Data[key],next.Data[key])){Data[key]=next.Data[key]?.DeepClone();if(key=="points")points=true;else if(key=="grade")grade=true;else like=true;}
        foreach(string name in new[]{like?"LikeText":null,points?"PointsText":null,grade?"GradeText":null})
            if(name!=null)PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name));
    }
    public string Id=>(string)Data["id"];
    public string Initial=>string.IsNullOrEmpty(Name)?"?":Name.Substring(0,1).ToUpperInvariant();
    /// <summary>
    /// Styled users are VIPs or admins, and every VIP cosmetic below is also suppressed while the
    /// user is busy.
    /// </summary>
    bool Styled=>(bool?)Data["vipActive"]==true||((JArray)Data["roles"]??new JArray()).Any(r=>(string)r=="admin");
    public int NameEffect=>Styled&&!Busy?(int?)Data["vipNameEffect"]??0:0;
    public Effect? Aura
    {
        get
        {
            // Aura values 1 to 6 pick a glow colour. Zero, negatives and values of 7 or more
            // return null, so the first array entry is never drawn.
            int a=Styled&&!Busy?(int?)Data["vipAura"]??0:0;
            string[] c={"#000000","#FFD54F","#78F6FF","#FF66D9","#8CFF66","#FF8A3D","#FFFFFF"};
            if(a>0&&a<c.Length)return new DropShadowEffect{Color=(System.Windows.Media.Color)ColorConverter.ConvertFromString(c[a]),BlurRadius=12,ShadowDepth=0,Opacity=0.9};
            return null;
        }
    }
    public string DirectoryDotColor=>Talking?"#55F3FF":"#286693";
    /// <summary>
    /// A null value removes the override, so Talking falls back to the transmitting and
    /// wpfRecording flags. The event fires only when the dot colour actually changes.
    /// </summary>
    internal void SetDirectoryTalking(bool? value)
    {
        string beforeColor=DirectoryDotColor;
        if(value.HasValue)Data["wpfTalking"]=value.Value;else Data.Remove("wpfTalking");
        if(beforeColor!=DirectoryDotColor)PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(DirectoryDotColor)));
    }
    /// <summary>
    /// A present wpfTalking value wins even when it is false and transmitting is true.
    /// </summary>
    public bool Talking=>(bool?)Data["wpfTalking"]??((bool?)Data["transmitting"]==true||(bool?)Data["wpfRecording"]==true);
    public bool Busy=>(string)Data["presenceStatus"]=="busy";public string BadgeVisibility=>(bool?)Data["vipActive"]==true&&(bool?)Data["vipBadgeHidden"]!=true?"Visible":"Collapsed";
    /// <summary>
    /// Crown indexes 1 to 6 map to asset file suffixes, and out-of-range or unstyled users get no
    /// image.
    /// </summary>
    public string? Crown{get{int a=(int?)Data["vipCrown"]??0;string[] t={"","royal","ice","fire","forest","celestial","radio"};
        return Styled&&!Busy&&a>0&&a<t.Length?"pack://application:,,,/Assets/cyvitec_vip_crown_"+t[a]+".png":null;}}
    public string Name=>(string)Data["displayName"]??(string)Data["username"];
    public string Detail=>(string)Data["wpfDeviceAddress"]??(string)Data["address"]??(string)Data["callsign"]??"";
    public string Status=>Talking?"🎙 TX":((string)Data["presenceStatus"]=="busy"?"SIBUK":"");
    /// <summary>
    /// Busy grey overrides everything. Non-styled users and unknown colour names get the default
    /// peach.
    /// </summary>
    public string Color=>Busy?"#9AA0A3":((Styled?(string)Data["vipNameColor"]:null) switch
    {
        "cyan"=>"#78F6FF",
        "gold"=>"#FFC857",
        "magenta"=>"#FF66D9",
        "lime"=>"#8CFF66",
        "orange"=>"#FF8A3D",
        "white"=>"#F5F7F8",
        _=>"#FFD7A4"
    });
    public string RoleBadge
    {
        get
        {
            // Roles are checked in precedence order, and admin suppresses the badge even when
            // other roles are present.
            List<string> roles=((JArray)Data["roles"]??new JArray()).Select(r=>(string)r!).ToList();
            if(roles.Contains("admin"))return"";
            if(roles.Contains("channel_moderator"))return"CH-MOD";
            if(roles.Contains("global_operator")||roles.Contains("moderator"))return"G-OP";
            if(roles.Contains("permanent_operator"))return"CH-OP";
            if(roles.Contains("temporary_operator"))return"CH-OP TEMP";
            return"";
        }
    }
    /// <summary>
    /// "CH-OP TEMP" and the empty badge both fall through to the auto star.
    /// </summary>
    public string RoleIcon=>RoleBadge switch{"CH-MOD"=>"star-mod","G-OP"=>"star-global","CH-OP"=>"star-permanent",_=>"star-auto"};
    public string RoleStarColor=>Busy?"#9AA0A3":RoleBadge switch{"CH-MOD"=>"#FF9800","G-OP"=>"#00FF45","CH-OP"=>"#FFC107",_=>"#FFFFFF"};
    public string RoleTextColor=>RoleBadge switch{"CH-MOD"=>"#4A2100","G-OP"=>"#003A2A","CH-OP"=>"#4102B4",_=>"#20282C"};
    /// <summary>
    /// Each badge has a three-stop gradient. While the user is busy, each stop becomes grey by Rec.
    /// 709 luma: #FF9800 gives 255*.2126 + 152*.7152 ≈ 162.9, which rounds to 163 and yields
    /// "#FFA3A3A3" (Color.ToString includes alpha).
    /// </summary>
    public Brush RoleBackground=>ElectronTheme.Gradient(90,(RoleBadge switch{"CH-MOD"=>new[]{"#FFD166","#FF9800","#C45100"},"G-OP"=>new[]{"#7CFFAF","#00FF45","#00A86B"},"CH-OP"=>new[]{"#FFF176","#E4BD35","#B88908"},_=>new[]{"#FFFFFF","#DCE4E7","#8C9AA0"}}).Select(value=>
    {
        if(!Busy)return value;
        var color=(System.Windows.Media.Color)ColorConverter.ConvertFromString(value);
        byte gray=(byte)Math.Round(color.R*.2126+color.G*.7152+color.B*.0722);
        return System.Windows.Media.Color.FromRgb(gray,gray,gray).ToString();
    }).ToArray());
    /// <summary>
    /// A PC is detected by the windowsClient flag, by an os starting with "Windows" or "Microsoft
    /// Windows" in any case, or by a device string equal to one of two exact names.
    /// </summary>
    public string PcVisibility=>(bool?)Data["windowsClient"]==true||Regex.IsMatch(((string)Data["os"]??"").Trim(),@"^(Microsoft )?Windows",RegexOptions.IgnoreCase)||Regex.IsMatch(((string)Data["device"]??"").Trim(),@"^(Cyvitec WPF|Windows Desktop)$",RegexOptions.IgnoreCase)?"Visible":"Collapsed";
    /// <summary>
    /// The host marker hides when the user is also an admin.
    /// </summary>
    public string HostVisibility=>((JArray)Data["roles"]??new JArray()).Values<string>().Contains("host")&&!((JArray)Data["roles"]??new JArray()).Values<string>().Contains("admin")?"Visible":"Collapsed";
    public double RoleOpacity=>Busy?.48:1;
    /// <summary>
    /// HouseVisibility shows only for citizens without a role badge, so the house icon and the role
    /// badge never appear together.
    /// </summary>
    public string CitizenVisibility=>(bool?)Data["citizen"]==true||((JArray)Data["roles"]??new JArray()).Values<string>().Any(r=>r=="channel_moderator"||r=="permanent_operator")?"Visible":"Collapsed";public string BusyVisibility=>Busy?"Visible":"Collapsed";public string BusyCaption=>((bool?)Data["phoneCallActive"]==true?"📞 ":"◷ ")+(string.IsNullOrEmpty((string)Data["busyReason"])?"Sibuk":(string)Data["busyReason"]);public string HouseVisibility=>CitizenVisibility=="Visible"&&RoleVisibility!="Visible"?"Visible":"Collapsed";
    /// <summary>
    /// A known device address highlights the metadata text whatever the busy state.
    /// </summary>
    public string MetadataColor => string.IsNullOrEmpty((string)Data["wpfDeviceAddress"]) ? (Busy ? "#879292" : "#BFD2D7") : "#D8EFED";public string EventLabel=>(bool?)Data["eventActive"]==true?((string)(Data["eventStatus"]as JObject)?["label"]??""):"";public string EventVisibility=>string.IsNullOrEmpty(EventLabel)?"Collapsed":"Visible";public string RoleVisibility=>string.IsNullOrEmpty(RoleBadge)?"Collapsed":"Visible";public string SelfVisibility=>(bool?)Data["wpfSelf"]==true?"Visible":"Collapsed";
    public string PrivateVisibility=>(bool?)Data["wpfPrivate"]==true?"Visible":"Collapsed";
    public double RowOpacity=>(bool?)Data["wpfOtherSide"]==true?.42:1;
    /// <summary>
    /// Record and broadcast rooms ignore TX and RX restrictions entirely, which matches the rule in
    /// Restrictions.
    /// </summary>
    public bool TxBlocked=>(bool?)Data["wpfRecord"]!=true&&(bool?)Data["wpfBroadcast"]!=true&&(bool?)Data["txRestricted"]==true;
    public bool RxBlocked=>(bool?)Data["wpfRecord"]!=true&&(bool?)Data["wpfBroadcast"]!=true&&(bool?)Data["rxRestricted"]==true;
    /// <summary>
    /// The icon choice depends only on autoTxRestricted, while TxBlockVisibility decides whether
    /// the icon shows at all.
    /// </summary>
    public string TxBlockIcon=>AutoTx?"block-tx-auto":"block-tx-admin";
    public string RxBlockIcon=>AutoRx?"block-rx-auto":"block-rx-admin";
    public string TxBlockVisibility=>TxBlocked?"Visible":"Collapsed";
    public string RxBlockVisibility=>RxBlocked?"Visible":"Collapsed";
    public string TxBlockDescription=>"TX diblokir "+(AutoTx?"otomatis":"admin");
    public string RxBlockDescription=>"RX diblokir "+(AutoRx?"otomatis":"admin");
    public bool AutoTx=>(bool?)Data["autoTxRestricted"]==true;public bool AutoRx=>(bool?)Data["autoRxRestricted"]==true;
    public string Restrictions=>(bool?)Data["wpfRecord"]!=true&&(bool?)Data["wpfBroadcast"]!=true?((bool?)Data["txRestricted"]==true?"TX ⊘ ":"")+((bool?)Data["rxRestricted"]==true?"RX ⊘":""):"";public string ProfileStatus=>(string)Data["statusText"]??"";public string? Avatar{get;set;}
}
}
