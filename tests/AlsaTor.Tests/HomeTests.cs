/*
 * UI tests for the home screen, run in-process through the Scene helpers, plus one run of the
 * player as a separate process driven through standard input. They cover the start screen and a
 * saved mode, command-line options, navigation by tap and by keyboard, the quit dialog, the hidden
 * server-address dialog and the rebuilt layout after rotation.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace AlsaTor.Tests
{
    public class HomeTests : Scene
    {
        [Fact]
        public void StartShowsHomeOrTheSavedMode()
        {
            Start();
            Until("Gambar anak-anak jadi hidup!");
            Assert.Contains("aq_bg", Dump());
            // Reset clears the first start so the saved mode alone decides the second screen.
            Engine.Reset();
            Start(("mode", "scanner"));
            Until(() => Find<ScannerScreen>() != null);
            Assert.Null(Find<HomeScreen>());
        }

        [Fact]
        public void CommandLineSetsServerModeThemeAndShots()
        {
            var home = TempFile("home");
            var shot = TempFile("s.png");
            // Commands go in one per line, ending with quit so the process exits. With a
            // one-second shot interval and an eight-second wait, shots are numbered from the given
            // name, giving s_1.png and s_2.png.
            var output = Player("wait 8\ndump\nquit\n", home, "-server", Svc.Url, "-mode", "display", "-theme", "zoo", "-shot", shot, "-shotint", "1");
            Assert.Contains("Hubungkan layar ini", output);
            Assert.Contains("Creature kucing", output);
            Assert.Contains("Creature burung", output);
            // The shot file is read as text and must name the display screen.
            Assert.Contains("DisplayScreen", File.ReadAllText(TempFile("s_1.png")));
            Assert.True(File.Exists(TempFile("s_2.png")));
        }

        [Fact]
        public void HomeCardsOpenTheirScreens()
        {
            Start();
            Run("tap Layar Besar", "wait 0.2");
            Assert.Contains("Pilih dunia untuk layar ini", Dump());
            Run("tap Kembali", "wait 0.2", "tap Scanner", "wait 0.2");
            Assert.NotNull(Find<ScannerScreen>());
        }

        [Fact]
        public void BackAsksBeforeQuitting()
        {
            Start();
            // Back on the home screen asks before quitting instead of quitting straight away.
            Run("key Escape", "wait 0.1");
            Assert.Contains("Tutup Virtual Anak?", Dump());
            Run("tap Batal", "wait 0.1");
            Assert.DoesNotContain("Tutup Virtual Anak?", Dump());
            Run("key Escape", "wait 0.1", "tap Tutup");
            Assert.True(Engine.QuitRequested);
        }

        [Fact]
        public void ArrowsMoveTheFocusAndReturnPressesIt()
        {
            Start();
            // The wait lets the screen settle. The first arrow selects something and the second
            // must move the focus to the large-screen card.
            Run("wait 1", "key DownArrow");
            var first = EventSystem.current.currentSelectedGameObject;
            Assert.NotNull(first);
            Run("key DownArrow");
            Assert.NotEqual(first, EventSystem.current.currentSelectedGameObject);
            Assert.Equal("Card Layar Besar", EventSystem.current.currentSelectedGameObject.name);
            Run("key Return", "wait 0.2");
            Assert.Contains("Pilih dunia untuk layar ini", Dump());
            // In the quit dialog, a DownArrow and Return must close the dialog without quitting
            // and without pressing the card behind it.
            Run("tap Kembali", "wait 0.2", "key Escape", "wait 0.1", "key DownArrow", "key Return", "wait 0.1");
            Assert.DoesNotContain("Tutup Virtual Anak?", Dump());
            Assert.DoesNotContain("Pilih dunia untuk layar ini", Dump());
            Assert.False(Engine.QuitRequested);
        }

        [Fact]
        public void FiveLogoTapsOpenTheServerDialogWhichStoresTheAddress()
        {
            // The override is cleared so the address stored in the preference is the one used.
            Api.Override = null;
            Start();
            // Four taps must not open the dialog; the fifth does.
            Run("tap icon", "tap icon", "tap icon", "tap icon", "wait 0.1");
            Assert.DoesNotContain("Alamat server", Dump());
            Run("tap icon", "wait 0.1");
            Assert.Contains("Alamat server", Dump());
            Run("type http://127.0.0.1:5999/", "tap Simpan", "wait 0.1");
            // The trailing slash is dropped both in the text shown and in the stored preference.
            Assert.Contains("Server: http://127.0.0.1:5999\"", Dump());
            Assert.Equal("http://127.0.0.1:5999", PlayerPrefs.GetString("server"));
        }

        [Fact]
        public void RotationRebuildsTheHomeScreen()
        {
            Start();
            var column = (RectTransform)Find<Transform>("Column");
            // The landscape default gives the column 1500 by 900.
            Assert.Equal(new Vector2(1500, 900), column.sizeDelta);
            Run("screen 1080 1920", "wait 0.1");
            column = (RectTransform)Find<Transform>("Column");
            // In portrait the column becomes 940 by 1700 and the cards stack vertically.
            Assert.Equal(new Vector2(940, 1700), column.sizeDelta);
            Assert.NotNull(Find<Transform>("Cards").GetComponent<VerticalLayoutGroup>());
        }
    }
}
