// Stand-in for Android.App.Job (Mono.Android): JobService and the JobInfo builder.
using Android.Content;

namespace Android.App.Job
{
    public abstract class JobService : Context
    {
    }

    public class JobInfo : Java.Lang.Object
    {
        private JobInfo(int id, ComponentName service)
        {
            Id = id;
            Service = service;
        }

        public int Id { get; }

        public ComponentName Service { get; }

        public class Builder : Java.Lang.Object
        {
            private readonly int _jobId;
            private readonly ComponentName _jobService;

            public Builder(int jobId, ComponentName jobService)
            {
                _jobId = jobId;
                _jobService = jobService;
            }

            /// <summary>
            /// Build here makes the job without checking it; Android's JobInfo.Builder.build throws
            /// when no constraint has been set.
            /// </summary>
            public JobInfo Build() => new JobInfo(_jobId, _jobService);
        }
    }
}
