/*
 * Checks a screen definition registry, loaded from text files, against the screen of a live DEMO
 * session. Each test gets a fresh registry holding demo.defs and a newly connected session whose
 * screen is taken once; Dispose ends the session with "stop". The registry and the screen are
 * linked: after another file is loaded, the same screen object recognises screens by the new
 * definitions only. Files the tests write go into Service.Folder, and the names, numbers and
 * positions asserted come from the definitions and host screens those files describe.
 */
using System;
using System.IO;
using System.Threading;
using ValvoRa;
using Xunit;

namespace ValvoRa.Tests
{
    // Screen definitions (stubs/demo.defs), recognition, maps, mapped fields, XML and JSON
    public class DefinitionTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from demo.defs alone,
        /// whatever an earlier test loaded.
        /// </summary>
        readonly ScreenDefControl definitions = new ScreenDefControl();
        /// <summary>
        /// Using Service runs its static constructor, which points the engine at the test settings.
        /// </summary>
        readonly HostConnection host = Service.Host();
        readonly HostScreen screen;

        public DefinitionTests()
        {
            // A bare file name is enough here, as it is for menu.defs, which is written into
            // Service.Folder later and loaded the same way.
            definitions.load("demo.defs");
            host.connect();
            screen = host.getScreen();
        }

        public void Dispose() { host.disconnect("stop"); }

        [Fact]
        public void LoadedDefinitionsAreFoundByNameAndApplication()
        {
            var signon = definitions.getScreenDef("SIGNON");
            Assert.Equal("SIGNON", signon.name);
            Assert.Equal("Sign on to the demo host", signon.fullName);
            Assert.Equal(2, signon.mapCount);
            Assert.False(signon.treatAsDefault);
            // A key may carry an application after a colon: MENU:DEMOAPP finds MENU, while MENU:7
            // and an unknown name give null rather than an exception.
            Assert.Equal("MENU", definitions.getScreenDef("MENU:DEMOAPP").name);
            Assert.True(definitions.getScreenDef("OTHER:0").treatAsDefault);
            Assert.Null(definitions.getScreenDef("NOPE"));
            Assert.Null(definitions.getScreenDef("MENU:7"));
        }

        [Fact]
        public void LoadErrorsNameTheLine()
        {
            string file = Path.Combine(Service.Folder, "bad.defs");
            // Only the third line is bad, so the message must name that line and not the first one
            // of the file.
            File.WriteAllText(file, "screen A 1 0 - A\nrecog 1 1 A\nmfield X 1 1 1 r\n");
            Assert.Contains("at line 3", Assert.Throws<SCException>(() => definitions.load(file)).Message);
            Assert.Contains("can't read", Assert.Throws<SCException>(() => definitions.load("none.defs")).Message);
            // Both failed loads leave the registry as it was, so SIGNON is still found.
            Assert.NotNull(definitions.getScreenDef("SIGNON"));
        }

        [Fact]
        public void MonitoredDefinitionsAreLoadedAgainWhenTheFileChanges()
        {
            string file = Path.Combine(Service.Folder, "changing.defs");
            File.WriteAllText(file, "screen FIRST 1 0 - First\n");
            // Loaded without monitoring, so the SECOND line appended below is not seen.
            definitions.load(file, false);
            Thread.Sleep(20);
            File.AppendAllText(file, "screen SECOND 2 0 - Second\n");
            Assert.Null(definitions.getScreenDef("SECOND"));
            // Loaded again with monitoring on, so THIRD, appended afterwards, is found by the next
            // lookup.
            definitions.load(file, true);
            Thread.Sleep(20);
            File.AppendAllText(file, "screen THIRD 3 0 - Third\n");
            Assert.NotNull(definitions.getScreenDef("THIRD"));
        }

        [Fact]
        public void TheLiveScreenIsRecognised()
        {
            Assert.Equal("Sign on to the demo host", screen.getScreenName());
            // The id is the number on the definition's screen line, which is 1 for SIGNON.
            Assert.Equal(1, screen.getScreenID());
            Assert.Equal("SIGNON", screen.getScreenDef().name);
            // Naming a definition bypasses recognition: MENU comes back while SIGNON is shown, and
            // an unknown name throws here, where the registry returned null.
            Assert.Equal("MENU", screen.getScreenDef("MENU").name);
            Assert.Contains("NOPE NOT found", Assert.Throws<SCException>(() => screen.getScreenDef("NOPE")).Message);
            // Enter and then PF7 lead to a screen that only the default OTHER definition matches.
            screen.putCommand("[enter][pf7]");
            Assert.Equal("OTHER", screen.getScreenDef().name);
            // Loading menu.defs replaces demo.defs rather than adding to it: neither SIGNON nor
            // the default remains, so the shown screen gets an empty name and id 0.
            File.WriteAllText(Path.Combine(Service.Folder, "menu.defs"), "screen MENU 2 0 - Main menu\nrecog 1 2 MAIN MENU\n");
            definitions.load("menu.defs");
            Assert.Equal("", screen.getScreenName());
            Assert.Equal(0, screen.getScreenID());
        }

        [Fact]
        public void WaitsForScreensByIdIdsAndNames()
        {
            // A wait of 0 sends PF5 without waiting for the answer, so the screen waits below do
            // the waiting.
            screen.putCommand("[pf5]", 0);
            Assert.Equal(2, screen.waitForScreen(2));
            // With a list of ids, the one that matched is returned: 2 out of 7 and 2, within 100
            // ms.
            Assert.Equal(2, screen.waitForScreen(new[] { 7, 2 }, 100));
            screen.putCommand("[pf3]");
            // A comma-separated list of names returns the name that matched; PF3 has led back to
            // SIGNON.
            Assert.Equal("SIGNON", screen.waitForScreen("MENU, SIGNON"));
            // On timeout, the exception carries the ids that were asked for, joined by commas
            // without spaces, and the screen shown at that moment.
            var timedOut = Assert.Throws<SCRecogException>(() => screen.waitForScreen(new[] { 7, 8 }, 50));
            Assert.Equal("7,8", timedOut.screenList);
            Assert.Equal("SIGNON", timedOut.activeScreen);
            Assert.Equal("MENU", Assert.Throws<SCRecogException>(() => screen.waitForScreen("MENU", 50)).screenList);
        }

        [Fact]
        public void MapsAndTheirFieldsOfADefinition()
        {
            var logon = definitions.getScreenDef("SIGNON").getMap(0);
            Assert.Equal("LOGON", logon.name);
            // LOGON has three fields, and field 1 has no read access; by elimination that is
            // PASSWORD, which the mapped-field test finds unreadable.
            Assert.Equal(3, logon.fieldCount);
            Assert.False(logon.multiRow);
            var account = logon.getField(2);
            Assert.Equal("ACCOUNT", account.name);
            Assert.Equal(2, account.index);
            Assert.Equal(8, account.row);
            Assert.Equal(19, account.column);
            // A length of 6 is the width that ACCOUNT values are padded to, as "    42" below
            // shows.
            Assert.Equal(6, account.length);
            Assert.True(account.read && account.write && account.rightAdjust);
            Assert.False(logon.getField(1).read);
            var accounts = definitions.getScreenDef("MENU").getMap(0);
            Assert.True(accounts.multiRow);
            // A multi-row map is read row by row, numRows rows of rowHeight screen rows each; a
            // map index past the last one gives null.
            Assert.Equal(3, accounts.numRows);
            Assert.Equal(1, accounts.rowHeight);
            Assert.Null(definitions.getScreenDef("MENU").getMap(1));
        }

        [Fact]
        public void MappedFieldsAreReadAndWrittenByIndexNameAndRow()
        {
            // Values are padded to the field's length: USERID, 8 long, gives "BOB     ", and
            // ACCOUNT, right adjusted in 6, turns "42" into "    42".
            screen.mappedSet("USERID", "BOB");
            screen.mappedSet(2, "42");
            Assert.Equal("BOB     ", screen.mappedGet(0));
            Assert.Equal("    42", screen.mappedGet("ACCOUNT"));
            // PASSWORD can't be read, and an unknown field name is refused with that name in the
            // message.
            Assert.Contains("no read access", Assert.Throws<SCException>(() => screen.mappedGet("PASSWORD")).Message);
            Assert.Contains("no field named NOPE", Assert.Throws<SCException>(() => screen.mappedSet("NOPE", "x")).Message);
            screen.putCommand("[enter]");
            // Enter shows MENU, whose ACCOUNTS map has rows 0 to 2; row 0 is SMITH, as the JSON
            // below shows, row 1 is JONES, and field 2 is BALANCE.
            Assert.Equal("JONES   ", screen.mappedRowGet("NAME", 1));
            Assert.Equal("    0.00", screen.mappedRowGet(2, 2));
            Assert.Contains("no write access", Assert.Throws<SCException>(() => screen.mappedRowSet("NAME", 0, "x")).Message);
            // Row 3 lies past the last of the three rows.
            Assert.Contains("row out of range", Assert.Throws<SCException>(() => screen.mappedRowGet(0, 3)).Message);
            screen.putCommand("[pf7]");
            // OTHER has no map, so mapped access by index is refused.
            Assert.Contains("has no map", Assert.Throws<SCException>(() => screen.mappedGet(0)).Message);
        }

        [Fact]
        public void MapsAsXmlAndJson()
        {
            screen.mappedSet("USERID", "BOB");
            // Only readable fields appear, so PASSWORD is left out between USERID and ACCOUNT;
            // values keep their padding.
            Assert.Equal("<map name=\"LOGON\"><field name=\"USERID\">BOB     </field><field name=\"ACCOUNT\">      </field></map>", screen.mapToXML(0));
            Assert.Equal("{\"map\":\"LOGON\",\"fields\":{\"USERID\":\"BOB     \",\"ACCOUNT\":\"      \"}}", screen.mapToJSON("LOGON"));
            Assert.Contains("has no map named NOPE", Assert.Throws<SCException>(() => screen.mapToXML("NOPE")).Message);
            screen.putCommand("[enter]");
            // XML numbers rows from 1, though mappedRowGet counts them from 0: row="1" holds the
            // row that mappedRowGet reads as 0.
            Assert.StartsWith("<map name=\"ACCOUNTS\"><field name=\"NUMBER\" row=\"1\">100100</field>", screen.mapToXML("ACCOUNTS"));
            Assert.StartsWith("{\"map\":\"ACCOUNTS\",\"rows\":[{\"NUMBER\":\"100100\",\"NAME\":\"SMITH   \",\"BALANCE\":\" 1200.00\"},{", screen.mapToJSON(0));
            // The three flags are set on the screen and shape the XML that follows: rows become
            // row elements inside a rowset, values lose their padding ("SMITH   " becomes "SMITH",
            // " 1200.00" becomes "1200.00"), and a line break follows each row.
            screen.mapToXMLAsRowSet = screen.xmlFieldCompression = screen.xmlFieldRowBreak = true;
            Assert.StartsWith("<rowset name=\"ACCOUNTS\"><row><field name=\"NUMBER\">100100</field><field name=\"NAME\">SMITH</field><field name=\"BALANCE\">1200.00</field></row>\n<row>", screen.mapToXML(0));
        }
    }
}
