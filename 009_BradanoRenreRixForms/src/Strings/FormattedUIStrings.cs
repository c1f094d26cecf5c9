/*
 * Supplies the user interface with placeholder tokens and two static lookup maps. Callers swap the
 * tokens for real values in localized message templates using string.Replace. The maps turn
 * publication type ids and English attribute names into localized labels. The map values are read
 * from AppResources once, when the class is first initialized, so they keep the strings returned
 * at that moment.
 */
using System;
using System.Collections.Generic;
using Bradano.RenreRix.Core.Resources;
using Bradano.RenreRix.App.Strings;

namespace Bradano.RenreRix.Forms.Strings
{
    public static class FormattedUIStrings
    {
        /// <summary>
        /// Each token is a literal brace-wrapped name, and string.Replace matches it ordinally and
        /// case-sensitively, so a template must spell it exactly, e.g. "{filename}" is found but
        /// "{FileName}" is not.
        /// </summary>
        public const string Count = "{count}";
        public const string Theme = "{theme}";
        public const string Number = "{number}";
        public const string Title = "{title}";
        public const string Version = "{version}";
        public const string Symbol = "{symbol}";
        public const string Filename = "{filename}";
        public const string Size = "{size}";

        /// <summary>
        /// Keys are not contiguous: 19, 21 and 23 through 29 have no entry, so reading one of them
        /// with the indexer throws KeyNotFoundException while TryGetValue returns false. Ids 3 and
        /// 4 map to the same brochures-and-booklets label, so a label cannot be turned back into a
        /// single id.
        /// </summary>
        public static readonly Dictionary<int, string> PublicationTypeMap = new Dictionary<int, string>()
        {
            { 15, AppResources.pub_type_audio_programs },
            { 13, AppResources.pub_type_awake },
            { 1, AppResources.navigation_bible },
            { 2, AppResources.pub_type_books },
            { 3, AppResources.pub_type_brochures_booklets },
            { 4, AppResources.pub_type_brochures_booklets },
            { 5, AppResources.pub_type_calendars },
            { 20, AppResources.pub_type_curriculums },
            { 12, AppResources.pub_type_forms },
            { 6, AppResources.pub_type_index },
            { 18, AppResources.pub_type_information_packets },
            { 7, AppResources.pub_type_kingdom_ministry },
            { 16, AppResources.pub_type_letters },
            { 17, AppResources.pub_type_manuals_guidelines },
            { 30, AppResources.pub_type_meeting_workbook },
            { 31, AppResources.pub_type_programs },
            { 8, AppResources.pub_type_talks },
            { 9, AppResources.pub_type_tour_items },
            { 10, AppResources.pub_type_tracts },
            { 11, AppResources.pub_type_videos },
            { 14, AppResources.pub_type_bradano },
            { 22, AppResources.pub_type_web },
            { 32, AppResources.pub_type_broadcast_programs },
        };

        /// <summary>
        /// Keys are English attribute names compared with the default comparer, which is
        /// case-sensitive, so "congregation" finds no entry and a slash, as in
        /// "Design/Construction", is part of the key. Each value pairs the localized label with a
        /// number, and the numbers run from 1 to 27 in the listed order with none repeated.
        /// </summary>
        public static readonly Dictionary<string, (string AttributeString, int NumberValue)> PublicationAttributeMap = 
            new Dictionary<string, (string AttributeString, int NumberValue)>()
            {
                { "Congregation", (AppResources.pub_attributes_congregation, 1) },
                { "Circuit Overseer", (AppResources.pub_attributes_circuit_overseer, 2) },
                { "Circuit Assembly", (AppResources.pub_attributes_circuit_assembly, 3) },
                { "Convention", (AppResources.pub_attributes_convention, 4) },
                { "Bethel", (AppResources.pub_attributes_bethel, 5) },
                { "Design/Construction", (AppResources.pub_attributes_design_construction, 6) },
                { "Financial", (AppResources.pub_attributes_financial, 7) },
                { "Medical", (AppResources.pub_attributes_medical, 8) },
                { "Meetings", (AppResources.pub_attributes_meetings, 9) },
                { "Ministry", (AppResources.pub_attributes_ministry, 10) },
                { "Purchasing", (AppResources.pub_attributes_purchasing, 11) },
                { "Safety", (AppResources.pub_attributes_safety, 12) },
                { "Schools", (AppResources.pub_attributes_schools, 13) },
                { "Writing/Translation", (AppResources.pub_attributes_writing_translation, 14) },
                { "Drama", (AppResources.pub_attributes_drama, 15) },
                { "Dramatic Bible Reading", (AppResources.pub_attributes_dramatic_bible_reading, 16) },
                { "Public", (AppResources.pub_attributes_public, 17) },
                { "Study", (AppResources.pub_attributes_study, 18) },
                { "Simplified", (AppResources.pub_attributes_simplified, 19) },
                { "Study Questions", (AppResources.pub_attributes_study_questions, 20) },
                { "Music", (AppResources.pub_attributes_music, 21) },
                { "Vocal Rendition", (AppResources.pub_attributes_vocal_rendition, 22) },
                { "Invitation", (AppResources.pub_attributes_invitation, 23) },
                { "Archive", (AppResources.pub_attributes_archive, 24) },
                { "Kingdom News", (AppResources.pub_attributes_kingdom_news, 25) },
                { "Examining the Scriptures", (AppResources.pub_attributes_examining_the_scriptures, 26) },
                { "Yearbook", (AppResources.pub_attributes_yearbook, 27) },
            };
    }
}
