using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace UC4Tool.Tests
{
    public class JobTests
    {
        [Fact]
        public void LanguageChoiceRetranslatesIsSavedAndRestored()
        {
            using (Tool tool = new Tool("0"))
            {
                Assert.True(tool.WaitForWindow("Connect device"));
                Tool.Keys("Connect device", "Down");
                Assert.True(Ui.WaitFor(() => Tool.Window("Connect device") == "", 5000));
                Assert.Contains("key=\"language\" value=\"1\"", File.ReadAllText(tool.Config));
            }
            using (Tool tool = new Tool())
            {
                Assert.False(tool.WaitForWindow("Connect device", 4000));
            }
            string config;
            using (Tool tool = new Tool("x"))
            {
                Assert.True(tool.WaitForWindow("Connect device"));
                config = tool.Config;
            }
            File.WriteAllText(config, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(config), "<add key=\"language\"[^>]*>", ""));
            using (Tool tool = new Tool())
            {
                Assert.True(tool.WaitForWindow("Connect device"));
                Assert.Contains("key=\"language\" value=\"0\"", File.ReadAllText(config));
            }
        }

        [Fact]
        public void WaitsForTheChargerThenOpensTheMainWindow()
        {
            using (Tool tool = new Tool("0"))
            {
                Assert.True(tool.WaitForWindow("Connect device"));
                using (new Charger("--vid 0x1234"))
                    Assert.False(Ui.WaitFor(() => Tool.Window("Connect device") == "", 3000));
                using (new Charger())
                {
                    Assert.True(Ui.WaitFor(() => Tool.Window("Connect device") == "", 10000));
                    Assert.True(tool.WaitForWindow("UC4Tool"));
                }
            }
        }

        [Fact]
        public void MainWindowShowsDeviceInfoAndParameters()
        {
            using (new Charger())
            {
                FormUC4Tool form = Ui.OpenMainWindow();
                Label info = Ui.Field<Label>(form, "labelDeviceInfo");
                ComboBox volt = Ui.Field<ComboBox>(form, "comboBoxVolt");
                Assert.True(Ui.WaitFor(() => Ui.OnUi(form, () => volt.Text) == "4.35V", 5000));
                Assert.Equal("UC4,HW:1.0.0.0,BL:1.0.0.0,OS:1.2.0.0", Ui.OnUi(form, () => info.Text));
                Assert.Equal("LiHv", Ui.OnUi(form, () => Ui.Field<ComboBox>(form, "comboBoxBatteryType").Text));
                Assert.Equal("1.0A", Ui.OnUi(form, () => Ui.Field<ComboBox>(form, "comboBoxCurrent").Text));
                Ui.Close(form);
            }
        }

        [Theory]
        [InlineData("--app-version 2.0.0.0", false)]
        [InlineData("--pn XYZ --app-version 1.0.0.0", false)]
        [InlineData("--pn ATEUC4 --app-version 1.2.0.0", true)]
        public void MainWindowOffersTheUpdateOnceForAnOlderVersionOfTheChargersOwnImage(string args, bool offered)
        {
            using (new Charger(args))
            {
                FormUC4Tool form = Ui.OpenMainWindow();
                Assert.Equal(offered, Ui.Answer("Continue to update?", DialogResult.No, 5000));
                Assert.False(Ui.Answer("Continue to update?", DialogResult.No, 3000));
                Ui.Close(form);
            }
        }

        [Fact]
        public void SetParametersAreKeptByTheCharger()
        {
            using (new Charger())
            {
                FormUC4Tool form = Ui.OpenMainWindow();
                ComboBox type = Ui.Field<ComboBox>(form, "comboBoxBatteryType");
                ComboBox volt = Ui.Field<ComboBox>(form, "comboBoxVolt");
                ComboBox current = Ui.Field<ComboBox>(form, "comboBoxCurrent");
                Assert.True(Ui.WaitFor(() => Ui.OnUi(form, () => volt.Text) == "4.35V", 5000));
                Ui.OnUi(form, () => { type.SelectedIndex = 1; return 0; });
                Assert.Equal(21, Ui.OnUi(form, () => volt.Items.Count));
                Ui.OnUi(form, () => { volt.SelectedIndex = 15; current.SelectedIndex = 2; Ui.Field<Button>(form, "buttonSet").PerformClick(); return 0; });
                Assert.True(Ui.Answer("Set OK", DialogResult.OK));
                Ui.Close(form);

                form = Ui.OpenMainWindow();
                volt = Ui.Field<ComboBox>(form, "comboBoxVolt");
                Assert.True(Ui.WaitFor(() => Ui.OnUi(form, () => volt.Text) == "4.25V", 5000));
                Assert.Equal("LiPo", Ui.OnUi(form, () => Ui.Field<ComboBox>(form, "comboBoxBatteryType").Text));
                Assert.Equal("1.5A", Ui.OnUi(form, () => Ui.Field<ComboBox>(form, "comboBoxCurrent").Text));
                Ui.Close(form);
            }
        }

        [Fact]
        public void UpdatesAnOlderChargerAndReconnects()
        {
            using (new Charger("--app-version 1.1.0.0 --no-date"))
            using (Tool tool = new Tool("0"))
            {
                Assert.True(tool.WaitForWindow("Note"));
                Tool.Keys("Note", "Return");
                Assert.True(tool.WaitForWindow("Update"));
                Assert.True(Ui.WaitFor(() => Tool.Window("Update") == "", 60000));
                Assert.True(tool.WaitForWindow("UC4Tool"));
                Assert.False(tool.WaitForWindow("Note", 4000));
            }
        }

        [Fact]
        public void ChargerThatStopsAnsweringClosesTheMainWindow()
        {
            FormUC4Tool form;
            using (new Charger())
            {
                form = Ui.OpenMainWindow();
                Assert.True(Ui.WaitFor(() => Ui.OnUi(form, () => Ui.Field<ComboBox>(form, "comboBoxVolt").Text) != "", 5000));
            }
            Assert.True(Ui.Answer("Communication Failed", DialogResult.OK));
            Assert.True(Ui.WaitFor(() => form.IsDisposed, 5000));
        }
    }
}
