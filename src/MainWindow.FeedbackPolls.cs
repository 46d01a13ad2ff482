/*
 * Shows a pending feedback poll as a dialog of radio-button options and takes the answer in two
 * steps. FeedbackPollForm holds the dialog's controls, the user id and channel slug captured when
 * it opened, and the selected index. Each option's ChoiceStep writes its index into that shared
 * field. KIRIM runs Confirm, which swaps the choices for a confirmation panel owned by a new
 * AnswerStep; KEMBALI undoes the swap, and OK posts the answer. Submit checks that the session,
 * channel and open feedback window are unchanged both before and after the request. On failure it
 * resets the feedback policy, reloads feedback and rethrows.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Cyvitec.Wpf
{
    public partial class MainWindow
    {
        /// <summary>
        /// Shows one pending poll. KIRIM only asks for confirmation (FeedbackPollForm.Confirm); the answer is
        /// sent by the confirmation's OK.
        /// </summary>
        void ShowFeedbackPoll(JObject poll)
        {
            // The id and slug are captured now so Submit can detect a later change of session or
            // channel; with no active channel the slug is "".
            var form = new FeedbackPollForm { main = this, poll = poll, id = (string)Api.User["id"], slug = (string)Active?["slug"] ?? "" };
            // A poll with no slug is titled as global, otherwise as a channel poll.
            form.window = FeedbackDialog((string)poll["slug"] == null ? "POLLING GLOBAL" : "POLLING CH", out form.panel);
            feedbackPollId = (string)poll["id"];
            FeedbackText(form.panel, (string)poll["question"], 18); FeedbackText(form.panel, (string)poll["description"]);
            form.choices = new StackPanel(); form.panel.Children.Add(form.choices);
            // A missing options array gives no radio buttons, and Confirm then always throws
            // because nothing can be selected.
            form.options = ((JArray)poll["options"] ?? new JArray()).Select(x => (string)x).ToArray();
            for (var i = 0; i < form.options.Length; i++)
            {
                var choice = new RadioButton { GroupName = "feedback-choice", Margin = new Thickness(6, 10, 6, 10), Content = new EmojiBlock { Text = form.options[i], TextWrapping = TextWrapping.Wrap } };
                // A separate ChoiceStep per button fixes its index; a lambda over i would see the
                // loop's final value.
                choice.Checked += new ChoiceStep { index = i, owner = form }.Select;
                form.choices.Children.Add(choice);
            }
            form.send = Dialogs.Action(form.panel, "KIRIM", form.Confirm);
            Dialogs.Action(form.panel, "TUTUP", form.CloseWindow);
            form.window.Show();
        }
        sealed partial class FeedbackPollForm
        {
            internal MainWindow main;
            internal string id, slug;
            internal JObject poll;
            internal DialogWindow window;
            internal StackPanel panel, choices;
            internal Button send;
            internal string[] options;
            /// <summary>The zero-based index of the checked option; -1 until one is checked.</summary>
            internal int selected = -1;
            internal Task Confirm()
            {
                var step = new AnswerStep { owner = this };
                // The rejection happens before any control is touched, so the dialog stays as it
                // was.
                if (selected < 0) throw new InvalidOperationException("Pilih salah satu jawaban.");
                step.answer = selected;
                // Hiding KIRIM keeps a second confirmation panel from being stacked while this one
                // is shown.
                choices.Visibility = send.Visibility = Visibility.Collapsed;
                step.confirm = new StackPanel();
                panel.Children.Add(step.confirm);
                // With options ["Ya", "Tidak"] and selected 1, the question ends with "Tidak?".
                main.FeedbackText(step.confirm, "Apakah pilihan Anda: " + options[step.answer] + "?", 12);
                Dialogs.Action(step.confirm, "KEMBALI", step.Back);
                Dialogs.Action(step.confirm, "OK", step.Submit);
                return Task.CompletedTask;
            }
            internal bool SamePoll(JObject p) => (string)p["id"] == (string)poll["id"];
            internal Task CloseWindow() { window.Close(); return Task.CompletedTask; }
        }
        sealed class ChoiceStep { public int index; public FeedbackPollForm owner; internal void Select(object s, RoutedEventArgs e) { owner.selected = index; } }
        sealed class AnswerStep {
            public StackPanel confirm; public int answer; public FeedbackPollForm owner;
            /// <summary>
            /// The selection survives going back, so pressing KIRIM again confirms the same option
            /// unless another is checked.
            /// </summary>
            internal Task Back() { owner.panel.Children.Remove(confirm); (owner.choices.Visibility, owner.send.Visibility) = (Visibility.Visible, Visibility.Visible); return Task.CompletedTask; }
            internal async Task Submit()
            {
                if (!owner.main.FeedbackCurrent(owner.id, owner.slug) || owner.main.feedbackWindow != owner.window) throw new InvalidOperationException("Sesi atau CH berubah. Buka polling kembali.");
                try {
                    await owner.main.FeedbackCall(
                        "/v1/feedback/polls/" + Uri.EscapeDataString((string)owner.poll["id"]) + "/answer",
                        "POST",
                        new { choice = answer });
                    // Checked again after the await, since the session or the open feedback window
                    // may have changed while the request ran; a stale result leaves the current
                    // state alone.
                    if (owner.main.FeedbackCurrent(owner.id, owner.slug) && owner.main.feedbackWindow == owner.window) {
                        // Every queued poll with this id is dropped, duplicates included.
                        owner.main.feedbackPolls.RemoveAll(owner.SamePoll);
                        owner.main.CloseFeedback();
                        owner.main.Status("Jawaban polling tersimpan.");
                    }
                } catch {
                    // The answer may or may not have been stored, so the poll state is reloaded
                    // and the error still reaches the caller.
                    owner.main.feedbackPolicy.Reset();
                    owner.main.ReadFeedback();
                    throw;
                }
            }
        }
    }
}
