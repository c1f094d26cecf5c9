/*
 * Creates a JobInfo.Builder for the given job id, pointing at JobService type T in the context's
 * package; the caller adds constraints and builds it.
 */
using Android.App.Job;
using Android.Content;

namespace Bradano.RenreRix.Droid.Extensions
{
    public static class ContextExtensions
    {
        public static JobInfo.Builder CreateJobBuilderUsingJobId<T>(this Context context, int jobId) where T : JobService
        {
            var jobCls = Java.Lang.Class.FromType(typeof(T));
            var jobName = new ComponentName(context, jobCls);
            var builder = new JobInfo.Builder(jobId, jobName);
            return builder;
        }
    }
}
