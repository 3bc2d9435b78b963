/*
 * Runs the built program end to end through a fresh Sandbox per test, then checks which note file
 * appears and where, its UTF-16 entries, its read-only attribute, and the exact text of any error
 * box that Send closes. A null from Send means the run ended without showing a box. Parallel runs
 * are turned off because every Sandbox finds error boxes by window title on the shared X display
 * and reads them back through the one clipboard. Each using block deletes the sandbox's temp
 * folder at the end.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SendToNotes.Tests
{
    // Each test runs the built SendToNotes.exe as its users do; see Sandbox.
    public class SendTests
    {
        // The note holds, in UTF-16, one entry a send: "<date> <time> <url>", the text, two empty lines.
        static void AssertEntries(string note, params string[] urlsAndTexts)
        {
            // The file must start with the UTF-16 little-endian byte order mark FF FE before any
            // entries.
            byte[] bytes = File.ReadAllBytes(note);
            Assert.Equal(new byte[] { 0xFF, 0xFE }, bytes[..2]);
            // Only the date is pinned, in invariant MM/dd/yyyy form; the time is matched as any
            // two two-digit fields because the exact minute of the send is not known.
            string today = Regex.Escape(DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
            string pattern = "";
            // Arguments come in pairs, the URL at even index and the text after it, so an odd
            // count throws; e.g. ("", "just text") builds "<today> \d\d:\d\d \njust text\n\n\n",
            // with the empty URL right after the time's space.
            for (int i = 0; i < urlsAndTexts.Length; i += 2)
                pattern += today + @" \d\d:\d\d " + Regex.Escape(urlsAndTexts[i]) + "\n" + Regex.Escape(urlsAndTexts[i + 1]) + "\n\n\n";
            // Decoding skips the two byte-order-mark bytes, and the anchors make stray text before
            // the first entry, or a further whole entry after the last, fail the match.
            Assert.Matches("^" + pattern + "$", Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2));
        }

        static bool IsReadOnly(string path)
        {
            return File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly);
        }

        /// <summary>
        /// The first send creates notes.pwi as read-only; the second must still append to it and
        /// leave it read-only.
        /// </summary>
        [Fact]
        public void SendCreatesReadOnlyNoteAndTheNextSendAppends()
        {
            using (var box = new Sandbox())
            {
                string note = box.Briefcase + "notes.pwi";
                Assert.Null(box.Send(null, "first text", "http://example.org/a"));
                Assert.True(IsReadOnly(note));
                Assert.Null(box.Send(null, "second text", "http://example.org/b"));
                AssertEntries(note, "http://example.org/a", "first text", "http://example.org/b", "second text");
                Assert.True(IsReadOnly(note));
            }
        }

        /// <summary>
        /// A single argument is taken as the text, so the header line ends with an empty URL.
        /// </summary>
        [Fact]
        public void TextAloneHasAnEmptyUrl()
        {
            using (var box = new Sandbox())
            {
                Assert.Null(box.Send(null, "just text"));
                AssertEntries(box.Briefcase + "notes.pwi", "", "just text");
            }
        }

        /// <summary>
        /// The third argument is the file type: "txt" gives a writable notes.txt, while any other
        /// value such as "doc" gives a read-only notes.pwi; Notes() proves it is the only note
        /// anywhere under Root.
        /// </summary>
        [Theory]
        [InlineData("txt", "notes.txt", false)]
        [InlineData("doc", "notes.pwi", true)]
        public void OnlyTxtExportsToAWritableTextNote(string fileType, string noteName, bool readOnly)
        {
            using (var box = new Sandbox())
            {
                Assert.Null(box.Send(null, "text", "http://example.org", fileType));
                Assert.Equal(new[] { "briefcase/" + noteName }, box.Notes());
                AssertEntries(box.Briefcase + noteName, "http://example.org", "text");
                Assert.Equal(readOnly, IsReadOnly(box.Briefcase + noteName));
            }
        }

        /// <summary>
        /// A null setting leaves the key out of the config, and an empty one is written empty; both
        /// fall back to notes.pwi, and a name already ending in .pwi gets no second extension.
        /// </summary>
        [Theory]
        [InlineData("memo", "memo.pwi")]
        [InlineData("", "notes.pwi")]
        [InlineData(null, "notes.pwi")]
        [InlineData("memo.pwi", "memo.pwi")]
        public void NoteNameSettingNamesTheNote(string setting, string note)
        {
            using (var box = new Sandbox(noteName: setting))
            {
                Assert.Null(box.Send(null, "text", "http://example.org"));
                Assert.Equal(new[] { "briefcase/" + note }, box.Notes());
            }
        }

        /// <summary>
        /// Names go notes, notes1, notes2; ordinal sorting puts notes.pwi first because '.' (0x2E)
        /// sorts before '1' (0x31).
        /// </summary>
        [Fact]
        public void NewNoteEachTimeWritesANoteThatDoesNotExistYet()
        {
            using (var box = new Sandbox(newNoteEachTime: "true"))
            {
                for (int i = 0; i < 3; i++) Assert.Null(box.Send(null, "text " + i, "http://example.org"));
                Assert.Equal(new[] { "briefcase/notes.pwi", "briefcase/notes1.pwi", "briefcase/notes2.pwi" }, box.Notes());
                AssertEntries(box.Briefcase + "notes2.pwi", "http://example.org", "text 2");
            }
        }

        /// <summary>
        /// "True" with a capital letter is accepted too; memo9 is kept and the next name is memo10,
        /// which sorts first because '1' comes before '9'.
        /// </summary>
        [Fact]
        public void NewNoteEachTimeBumpsATrailingNumber()
        {
            using (var box = new Sandbox(noteName: "memo9", newNoteEachTime: "True"))
            {
                Assert.Null(box.Send(null, "text"));
                Assert.Null(box.Send(null, "text"));
                Assert.Equal(new[] { "briefcase/memo10.pwi", "briefcase/memo9.pwi" }, box.Notes());
            }
        }

        /// <summary>
        /// The txt send finds no notes.txt yet and uses the bare name, so the third send's
        /// numbering depends only on the .pwi files and yields notes1.pwi.
        /// </summary>
        [Fact]
        public void NewNoteEachTimeKeepsTheCountPerExtension()
        {
            using (var box = new Sandbox(newNoteEachTime: "true"))
            {
                Assert.Null(box.Send(null, "text", "http://example.org"));
                Assert.Null(box.Send(null, "text", "http://example.org", "txt"));
                Assert.Null(box.Send(null, "text", "http://example.org"));
                Assert.Equal(new[] { "briefcase/notes.pwi", "briefcase/notes.txt", "briefcase/notes1.pwi" }, box.Notes());
            }
        }

        /// <summary>
        /// "maybe" is not a boolean value, and Notes() shows no note was written anywhere under
        /// Root, home included.
        /// </summary>
        [Fact]
        public void InvalidNewNoteEachTimeShowsAnErrorAndWritesNothing()
        {
            using (var box = new Sandbox(newNoteEachTime: "maybe"))
            {
                Assert.StartsWith("Error:", box.Send(null, "text", "http://example.org"));
                Assert.Empty(box.Notes());
            }
        }

        /// <summary>
        /// The partnership folder home/partner exists, yet the note goes only to the override
        /// folder.
        /// </summary>
        [Fact]
        public void BriefcasePathOverrideIsUsedBeforeThePartnership()
        {
            using (var box = new Sandbox())
            {
                Directory.CreateDirectory(box.Home + "/partner");
                box.RecordPartnership("PPC1", box.Home + "/partner/");
                Assert.Null(box.Send(null, "text"));
                Assert.Equal(new[] { "briefcase/notes.pwi" }, box.Notes());
            }
        }

        /// <summary>
        /// With no override and no CE_DEVICE_ID, the folder recorded for the partnership is used.
        /// </summary>
        [Fact]
        public void BriefcaseOfTheLastDeviceIsFound()
        {
            using (var box = new Sandbox(briefcaseOverride: false))
            {
                Directory.CreateDirectory(box.Home + "/partner");
                box.RecordPartnership("PPC1", box.Home + "/partner/");
                Assert.Null(box.Send(null, "text", "http://example.org"));
                AssertEntries(box.Home + "/partner/notes.pwi", "http://example.org", "text");
            }
        }

        /// <summary>
        /// The id is passed in decimal as "255" and must match the partnership recorded under "ff",
        /// its hex form.
        /// </summary>
        [Fact]
        public void BriefcaseOfTheConnectedDeviceIsFoundByItsIdInHex()
        {
            using (var box = new Sandbox(briefcaseOverride: false))
            {
                Directory.CreateDirectory(box.Home + "/ff");
                box.RecordPartnership("-n", "ff", box.Home + "/ff/");
                Assert.Null(box.Send("255", "text"));
                Assert.Equal(new[] { "home/ff/notes.pwi" }, box.Notes());
            }
        }

        /// <summary>
        /// A path starting with a backslash ends up under HOME here, i.e. home/Briefcase relative
        /// to Root.
        /// </summary>
        [Fact]
        public void BriefcasePathWithALeadingBackslashIsUnderMyDocuments()
        {
            using (var box = new Sandbox(briefcaseOverride: false))
            {
                Directory.CreateDirectory(box.Home + "/Briefcase");
                box.RecordPartnership("PPC1", "\\Briefcase\\");
                Assert.Null(box.Send(null, "text"));
                Assert.Equal(new[] { "home/Briefcase/notes.pwi" }, box.Notes());
            }
        }

        /// <summary>
        /// Without an override, a partnership or a device id there is no folder, so the exact
        /// message is shown and nothing is written.
        /// </summary>
        [Fact]
        public void NoPartnershipAndNoDeviceShowsAnErrorAndWritesNothing()
        {
            using (var box = new Sandbox(briefcaseOverride: false))
            {
                Assert.Equal("Error no briefcase path found.", box.Send(null, "text"));
                Assert.Empty(box.Notes());
            }
        }

        /// <summary>
        /// The first case passes no arguments at all and the second passes four; each message is
        /// matched exactly as written.
        /// </summary>
        [Theory]
        [InlineData("You need to specify atleast one argument: Text, Url, [FileType(/txt)]")]
        [InlineData("Too many arguments: Text, Url, [FileType(/txt)]", "text", "http://example.org", "txt", "extra")]
        public void WrongArgumentCountShowsAnErrorAndWritesNothing(string message, params string[] args)
        {
            // The override is on, so the error can only come from the argument count, not from
            // finding the briefcase.
            using (var box = new Sandbox())
            {
                Assert.Equal(message, box.Send(null, args));
                Assert.Empty(box.Notes());
            }
        }
    }
}
