/*
 * Drives the screen of a newly connected DEMO session in each test: text and keys typed through
 * putCommand and setText, cursor and update waits, the field walk, and attributes; Dispose stops
 * the session. Screen offsets count from 0 along 80-column rows, while cursor rows and columns
 * count from 1, so the user field at offset 338 begins at row 5, column 19. A field walk keeps its
 * place in the screen object, so Field is handed a screen that hasn't been walked yet, mostly a
 * fresh one from host.getScreen().
 */
using System;
using ValvoRa;
using Xunit;

namespace ValvoRa.Tests
{
    // The host screen of the stand-in's host DEMO (stubs/demo.screens): keys, text, waits, fields
    // and attributes
    public class ScreenTests : IDisposable
    {
        readonly HostConnection host = Service.Host();
        readonly HostScreen screen;

        public ScreenTests()
        {
            host.connect();
            screen = host.getScreen();
        }

        public void Dispose() { host.disconnect("stop"); }

        /// <summary>
        /// Walks on from the screen's current place in the enumeration to the field that starts at
        /// offset, or gives null once the fields run out.
        /// </summary>
        HostScreenField Field(HostScreen on, int offset)
        {
            for (var field = on.nextEnumField(); field != null; field = on.nextEnumField())
                if (field.offset == offset)
                    return field;
            return null;
        }

        /// <summary>
        /// A zero timeout checks the cursor without waiting; on failure, the message gives the
        /// place where the cursor was.
        /// </summary>
        void CursorAt(int row, int column) { Assert.True(screen.waitForCursor(row, column, 0), "cursor at " + screen.waitErrorRow + "," + screen.waitErrorColumn); }

        [Fact]
        public void TextAndKeysEditTheScreenAndAidKeysGetTheHostsAnswer()
        {
            Assert.True(screen.putCommand("USER1"));
            // Typing USER1 at offset 338 leaves the cursor after it: 338 + 5 = 343, which is row
            // 4, column 23 counted from 0, and so row 5, column 24.
            Assert.Equal("USER1   ", Field(host.getScreen(), 338).value);
            CursorAt(5, 24);
            screen.putCommand("[tab]");
            // Tab moves to the next input field at offset 418, which is row 6, column 19.
            CursorAt(6, 19);
            screen.putCommand("[pf3]");
            // After PF3 the keyboard is inhibited and text is refused until Enter; an unknown
            // bracketed key name is a parameter error.
            Assert.Contains("input inhibited", Assert.Throws<SCException>(() => screen.putCommand("x")).Message);
            screen.putCommand("[enter]");
            Assert.Contains("parameter error", Assert.Throws<SCException>(() => screen.putCommand("[bogus]")).Message);
            Assert.True(screen.putCommand("[enter]"));
            Assert.StartsWith("MAIN MENU", Field(host.getScreen(), 1).value);
            screen.putCommand("[pf3]");
            // Within 50 ms the answer to PF5 hasn't come, so false is returned and typing in the
            // meantime fails as host busy; the cursor wait shows that the answer arrives later.
            Assert.False(screen.putCommand("[pf5]", 50));
            Assert.Contains("host busy", Assert.Throws<SCException>(() => screen.putCommand("x")).Message);
            Assert.True(screen.waitForCursor(3, 14, 1000));
        }

        [Fact]
        public void SetTextPutsTextAtAnOffset()
        {
            // 24 * 80 - 10 is offset 1910, ten cells before the end of the screen, so HELLO is
            // followed by five blank cells of the field from 585, which runs to the end.
            screen.setText(24 * 80 - 10, "HELLO");
            // Offset 418 starts the eight-cell second input field; AB there and then C at 420
            // leave "ABC     ".
            screen.setText(5 * 80 + 18, "AB", 8, true);
            screen.setText(5 * 80 + 20, "C", 1, false);
            Assert.EndsWith("HELLO     ", Field(host.getScreen(), 585).value);
            Assert.Equal("ABC     ", Field(host.getScreen(), 418).value);
        }

        [Fact]
        public void CursorWaitsTellWhereTheCursorWasWhenTimeRunsOut()
        {
            Assert.False(screen.waitForCursor(6, 19, 30));
            // The cursor was still at row 5, column 19, the start of the user field.
            Assert.Equal(5, screen.waitErrorRow);
            Assert.Equal(19, screen.waitErrorColumn);
            // putWithWait sends the keys and then waits for the cursor at the given place.
            Assert.True(screen.putWithWait("[tab]", 6, 19, 100));
            Assert.True(screen.putWithWait("[pf5]", 3, 14));
        }

        [Fact]
        public void UpdateWaitsSeeHostChangesOnlyWhileMonitored()
        {
            // Without monitoring, no change is looked for, and the flag says none rather than
            // timeout.
            Assert.False(screen.waitForUpdate(500));
            Assert.Equal("none", screen.waitForUpdateFlag);
            host.sessionMonitor = true;
            // This screen is taken after monitoring is turned on.
            var monitored = host.getScreen();
            Assert.False(monitored.waitForUpdate(50));
            Assert.Equal("timeout", monitored.waitForUpdateFlag);
            // A wait of 0 makes putCommand return at once, so the host's answer is seen by
            // waitForUpdate.
            monitored.putCommand("[pf5]", 0);
            Assert.True(monitored.waitForUpdate());
            Assert.Equal("changed", monitored.waitForUpdateFlag);
        }

        [Fact]
        public void FieldsAreWalkedFromTheFirstThenNull()
        {
            var first = screen.nextEnumField();
            // Offset 0 holds the title's attribute byte, so the first field starts at 1; with
            // length 319 it covers offsets 1 to 319.
            Assert.Equal(1, first.offset);
            Assert.Equal(319, first.length);
            Assert.StartsWith("DEMO HOST SIGN ON ", first.value);
            Assert.True(first.readOnly);
            Assert.False(first.paddingMode);
            int count = 1;
            HostScreenField field;
            while ((field = screen.nextEnumField()) != null)
                count++;
            // The screen has 10 fields; after the walk ends, further calls keep returning null.
            Assert.Equal(10, count);
            Assert.Null(screen.nextEnumField());
            Assert.False(Field(host.getScreen(), 338).readOnly);
        }

        [Fact]
        public void FieldRunningPastTheScreensEndWrapsToItsStart()
        {
            screen.putCommand("[enter][pf7]");
            var wrap = host.getScreen();
            // On the OTHER screen the first field starts at 10, after an attribute at 9.
            Assert.Equal(10, wrap.nextEnumField().offset);
            var last = wrap.nextEnumField();
            Assert.Equal(1910, last.offset);
            // 1910 + 19 = 1929 runs 9 cells past the 1920 on the screen, so the value is the last
            // 10 cells, "0123456789", followed by offsets 0 to 8, "ABCDEFGH ".
            Assert.Equal(19, last.length);
            Assert.Equal("0123456789ABCDEFGH ", last.value);
            Assert.Null(wrap.nextEnumField());
        }

        [Fact]
        public void AttributeCellsShowTheUnknownChar()
        {
            // This field is taken on SIGNON, and its value is read again after the screen has
            // changed.
            var title = screen.nextEnumField();
            host.unknownChar = "?";
            try
            {
                // MENU has a field attribute at row 3, column 1, inside SIGNON's title field
                screen.putCommand("[enter]");
                // Offset 1 + 159 = 160 is row 3, column 1; the attribute cell there shows as the
                // unknown character.
                Assert.StartsWith("?OPTION ===>", title.value.Substring(159));
            }
            finally { host.unknownChar = "!"; }
        }

        [Fact]
        public void AttributesAreTheHostScreensAndExtendedOnesWithFieldAttributes()
        {
            // Offset 2 lies in the title field, and the attribute byte at 0 in front of it is
            // read-only too.
            var title = screen.getAttribute(2);
            Assert.True(title.bold && title.readOnly && title.visible && !title.underline && !title.fieldByte);
            Assert.Equal("ISO-8859-1", title.charSet);
            var user = screen.getAttribute(339);
            Assert.True(user.underline && !user.readOnly && !user.flash);
            // 337 is the attribute byte in front of the user field at 338; 419 lies in the hidden
            // field at 418.
            Assert.True(screen.getAttribute(337).fieldByte);
            Assert.False(screen.getAttribute(419).visible);
            // Numeric shows only with the "+eab" session option, which is set between disconnect
            // and connect.
            Assert.False(screen.getAttribute(579).numeric);
            Assert.True(screen.getAttribute(0).readOnly);
            host.disconnect("stop");
            host.sessionOptions = "+eab";
            host.connect();
            Assert.True(host.getScreen().getAttribute(579).numeric);
            host.getScreen().putCommand("[enter]");
            // With +eab, the MENU screen has a flashing cell at offset 177.
            Assert.True(host.getScreen().getAttribute(177).flash);
        }

        [Fact]
        public void PaddingLeavesTheFillCharacterOutOfValues()
        {
            Assert.False(screen.paddingMode);
            host.disconnect("stop");
            // The option names _ as the fill character, so an empty field reads as "" and "AB"
            // comes back without trailing fill.
            host.sessionOptions = "padding:_";
            host.connect();
            var padded = host.getScreen();
            Assert.True(padded.paddingMode);
            Assert.Equal("", Field(padded, 338).value);
            padded.putCommand("AB");
            var field = Field(host.getScreen(), 338);
            Assert.True(field.paddingMode);
            Assert.Equal("AB", field.value);
        }
    }
}
