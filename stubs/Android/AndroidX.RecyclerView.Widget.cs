// Stand-in for AndroidX.RecyclerView.Widget (Xamarin.AndroidX.RecyclerView): a list that makes and
// binds one view holder per item of its adapter, stacked in a linear layout manager's order.
using Android.Content;
using Android.Util;
using Android.Views;

namespace AndroidX.RecyclerView.Widget
{
    public class RecyclerView : ViewGroup
    {
        public RecyclerView(Context context) : base(context)
        {
        }

        public RecyclerView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public LayoutManager CurrentLayoutManager { get; private set; }

        public Adapter CurrentAdapter { get; private set; }

        public void SetLayoutManager(LayoutManager layout) => CurrentLayoutManager = layout;

        public void SetAdapter(Adapter adapter)
        {
            CurrentAdapter = adapter;
            RemoveAllViews();
            // Binds every item at once, unlike RecyclerView, which binds only the visible ones and
            // recycles their holders.
            for (var position = 0; position < adapter.ItemCount; position++)
            {
                // The view type is always 0, unlike RecyclerView, which asks the adapter for it.
                var holder = adapter.OnCreateViewHolder(this, 0);
                adapter.OnBindViewHolder(holder, position);
                AddView(holder.ItemView);
            }
        }

        public abstract class Adapter : Java.Lang.Object
        {
            public abstract int ItemCount { get; }

            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);

            public abstract void OnBindViewHolder(ViewHolder holder, int position);
        }

        public abstract class ViewHolder : Java.Lang.Object
        {
            protected ViewHolder(Android.Views.View itemView)
            {
                ItemView = itemView;
            }

            public Android.Views.View ItemView { get; }
        }

        public abstract class LayoutManager : Java.Lang.Object
        {
        }
    }

    public class LinearLayoutManager : RecyclerView.LayoutManager
    {
        public LinearLayoutManager(Context context)
        {
        }
    }
}
