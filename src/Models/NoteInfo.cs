/*
 * Holds a note's subject, bodies and creation time, and derives display strings from them.
 * FromMapiMessage fills it from the note item inside a MapiMessage.
 */
using Avalonia.Media;
using Aspose.Email.Mapi;
using VelleRen.Helpers;
using System;
using System.Collections.ObjectModel;

namespace VelleRen.Models
{
    public class NoteInfo
    {
        public required string Subject { get; set; }
        public DateTime CreationDate { get; set; }
        public required string Body { get; set; }
        public required string BodyHtml { get; set; }

        /// <summary>
        /// Removes CRLF and then LF so the body shows on one line.
        /// </summary>
        public string DisplayBody => Body.Replace("\r\n", "").Replace("\n", "");
        public string Date => CreationDate.ToString("d MMM yyyy");
        public string Time => CreationDate.ToString("h:mm tt");
        public string DateTimeString => $"{Date} {Time}";

        // Convert mapiMessage to NoteInfo
        public static NoteInfo FromMapiMessage(MapiMessage mapiMessage)
        {
            // The cast throws InvalidCastException when the message does not hold a note.
            var note = (MapiNote)mapiMessage.ToMapiMessageItem();
            return new NoteInfo
            {
                Subject = note.Subject,
                CreationDate = note.CreationDate,
                Body = note.Body,
                BodyHtml = note.BodyHtml
            };
        }

        /// <summary>
        /// Builds five notes numbered 1 to 5. Each is dated now plus a random whole number of days
        /// from -10 to 9, because Random.Next excludes its upper bound.
        /// </summary>
        public static ObservableCollection<NoteInfo> GenerateDummyData()
        {
            var random = new Random();
            var notes = new ObservableCollection<NoteInfo>();

            for (int i = 0; i < 5; i++)
            {
                var note = new NoteInfo
                {
                    Subject = $"Note {i + 1}",
                    Body = $"Note {i + 1}",
                    BodyHtml = $"Note {i + 1}",
                    CreationDate = DateTime.Now.AddDays(random.Next(-10, 10))
                };
                notes.Add(note);
            }
            return notes;
        }
    }
}
