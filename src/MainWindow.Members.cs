/*
 * Supports the member list with small helpers. MemberScope builds a display copy of each member
 * record, decides whether broadcasters are hidden, creates rows, and sorts by which side of the
 * private set a user is on. MemberFilter can hide users on the other side, and PersonMatch finds a
 * record by a row's id.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Cyvitec.Windows.Controls;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Cyvitec.Wpf
{
    public partial class MainWindow
    {
        sealed class MemberScope
        {
            public MainWindow owner; public HashSet<string> privateIds; public bool inside;
            internal JObject Display(JObject u)
            {
                // Works on a deep copy, so the shared member record is never changed.
                var display = (JObject)u.DeepClone();
                JToken joined = owner.Voice.ParticipantJoined((string)u["id"]);
                // Outside private_room mode, the voice join value replaces joinedAt when it is
                // numeric and either larger or the old value is not numeric; known 100 and joined
                // 150 gives 150.
                if ((string)owner.Voice.Grant?["transportMode"] != "private_room" && double.TryParse((string)joined, out double order)
                    && (!double.TryParse((string)display["joinedAt"], out double known) || order > known)) display["joinedAt"] = joined;
                if (u["wpfTalking"] != null) display["transmitting"] = u["wpfTalking"];
                return display;
            }
            /// <summary>
            /// A user is hidden only in a broadcast room with hideBroadcasters true, and only when
            /// that user is a broadcaster.
            /// </summary>
            internal bool Visible(JObject u) => !Features.BroadcastRoom(owner.Active) || (bool?)owner.Active?["hideBroadcasters"] != true || (bool?)u["broadcaster"] != true;
            internal UserRow Row(JObject u) => new UserRow { Data = u, Avatar = owner.Api.MediaUrl((string)u["avatarUrl"]) };
            /// <summary>
            /// Users whose membership in the private set equals inside get 0, and the rest get 1.
            /// </summary>
            internal int Order(UserRow u) => privateIds.Contains(u.Id) == inside ? 0 : 1;
            internal bool IsSelf(UserRow u) => u.Id == (string)owner.Api.User?["id"];
        }
        sealed class MemberFilter
        {
            public bool hideOpposite; public MemberScope scope;
            internal bool Shown(UserRow u) => !hideOpposite || scope.privateIds.Contains(u.Id) == scope.inside;
        }
        sealed class PersonMatch
        {
            public UserRow person;
            internal bool Matches(JObject p) => (string)p["id"] == person.Id;
        }
    }
}
