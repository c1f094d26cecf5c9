/*
 * Chooses which data template displays a marker list item, based on the marker's reference type,
 * and falls back to the plain marker template.
 */
using System;
using Xamarin.Forms;
using Bradano.RenreRix.App.Player.Markers;

namespace Bradano.RenreRix.Forms.Views.Player
{
    public sealed class MarkerDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate MarkerTemplate { get; set; }
        public DataTemplate ReferenceTemplate { get; set; }
        public DataTemplate ImageTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(
            object item, BindableObject container)
        {
           if (item is IMediaMarkerViewModel marker)
           {
               switch (marker.ReferenceType)
               {
                   case MediaReferenceType.None:
                       return MarkerTemplate;
                   case MediaReferenceType.CrossReference:
                       return ReferenceTemplate;
                   case MediaReferenceType.Image:
                       return ImageTemplate;
               }
               // Any reference type value outside the three listed cases also gets the plain
               // marker template.
               return MarkerTemplate;
           }
           else
           {
               // Items that are not marker view models, including null, fail here instead of
               // getting a default template.
               throw new ArgumentException(
                   $"Expected template selector argument of type {typeof(IMediaMarkerViewModel)}");
           }
        }
    }
}
