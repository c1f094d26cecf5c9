using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Bradano.RenreRix.Forms.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Application = Android.App.Application;

namespace Bradano.RenreRix.Droid.Services
{
    /// <summary>
    /// Saves a copy of a file where the user chooses in the system's create-document picker; the
    /// picker takes over the screen, so it is anchored to no view. The task ends once the copy is
    /// written, or the user cancelled.
    /// </summary>
    public class FileSavePickerAndroid : IFileSavePicker
    {
        public Task SaveAsync(FileResult file, FilePickerFileType fileType, IViewController anchorView)
        {
            var saved = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            // The saving activity takes its request from this static field, so it is set before the
            // activity is launched from the application context.
            FileSaveActivity.Request = (file, fileType?.Value.FirstOrDefault() ?? "*/*", saved);
            var intent = new Intent(Application.Context, typeof(FileSaveActivity));
            intent.SetFlags(ActivityFlags.NewTask);
            Application.Context.StartActivity(intent);
            return saved.Task;
        }
    }

    [Activity]
    internal class FileSaveActivity : Activity
    {
        private const int CreateDocumentRequestCode = 1;

        internal static (FileResult File, string Type, TaskCompletionSource<bool> Saved) Request;

        private (FileResult File, string Type, TaskCompletionSource<bool> Saved) request;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            this.request = Request;

            var intent = new Intent(Intent.ActionCreateDocument);
            intent.AddCategory(Intent.CategoryOpenable);
            intent.SetType(this.request.Type);
            intent.PutExtra(Intent.ExtraTitle, this.request.File.FileName);
            this.StartActivityForResult(intent, CreateDocumentRequestCode);
        }

        protected override async void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            try
            {
                if (resultCode == Result.Ok && data?.Data != null)
                {
                    using (var input = await this.request.File.OpenReadAsync())
                    using (var output = this.ContentResolver.OpenOutputStream(data.Data))
                    {
                        await input.CopyToAsync(output);
                    }
                }

                this.request.Saved.TrySetResult(resultCode == Result.Ok);
            }
            catch (Exception ex)
            {
                this.request.Saved.TrySetException(ex);
            }
            finally
            {
                this.Finish();
            }
        }
    }
}
