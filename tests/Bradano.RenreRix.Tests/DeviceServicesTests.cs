/*
 * Saves a backup through the Android create-document picker and reads the device's properties.
 * AndroidDevice.ExternalActivities is set to answer the picker's intent with a chosen file URI,
 * and FileSavePickerAndroid is expected to copy the backup bytes there. A DeviceAndroid built on a
 * new Activity is then checked for its RAM and screen flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Bradano.RenreRix.Droid;
using Bradano.RenreRix.Droid.Services;
using Xamarin.Essentials;
using Xunit;

namespace Bradano.RenreRix.Tests
{
    /// <summary>
    /// ExternalActivities is one static hook, and xUnit runs test classes in the same collection
    /// one after another, so another test class cannot replace the hook while this test runs.
    /// </summary>
    [Collection(nameof(AndroidDevice.ExternalActivities))]
    public class DeviceServicesTests
    {
        [Fact]
        public async Task BackupIsSavedWhereTheCreateDocumentPickerAnswersAndTheDeviceIsRead()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var backup = Path.Combine(folder, "UserdataBackup.renrerix");
            File.WriteAllBytes(backup, new byte[] { 1, 2, 3, 4, 5 });
            var chosen = Path.Combine(folder, "chosen.renrerix");
            Intent asked = null;
            // Records the intent and answers only create-document requests. Any other request is
            // reported as canceled.
            AndroidDevice.ExternalActivities = intent =>
            {
                asked = intent;
                return intent.Action == Intent.ActionCreateDocument
                    ? (Result.Ok, new Intent().SetData(Android.Net.Uri.Parse("file://" + chosen)))
                    : (Result.Canceled, null);
            };

            // WaitAsync fails the test after 30 seconds if the picker's answer never completes the
            // save.
            await new FileSavePickerAndroid().SaveAsync(new FileResult(backup), new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.Android, new[] { "*/*" } }
            }), null).WaitAsync(TimeSpan.FromSeconds(30));

            Assert.Equal(File.ReadAllBytes(backup), File.ReadAllBytes(chosen));
            // The picker is asked with the backup's own file name as its suggested title.
            Assert.Equal("UserdataBackup.renrerix", asked.GetStringExtra(Intent.ExtraTitle));
            Assert.Contains(Intent.CategoryOpenable, asked.Categories);

            // The Activity is given a content view before DeviceAndroid is built from it.
            var activity = new Activity();
            activity.SetContentView(new Android.Views.View(activity));
            var device = new DeviceAndroid(activity);
            Assert.True(device.TotalRam > 0);
            Assert.False(device.IsNotchedDevice);
            Assert.False(device.IsiOSAppOnMac);
        }
    }
}
