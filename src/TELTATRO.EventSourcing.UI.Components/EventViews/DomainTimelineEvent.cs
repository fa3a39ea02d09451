using TELTATRO.CQRS.Core.EventStore;

namespace TELTATRO.EventSourcing.UI.Components.EventViews
{
    /// <summary>
    /// Pairs a stored event with its timeline display state. Every flag starts false, so a new item
    /// stays filtered out of search results until IsVisible is set.
    /// </summary>
    internal class DomainTimelineEvent
    {
        /// <summary>
        ///   Flag to indicate whether full content of entry should be hidden or shown.
        ///   "Collapsed" refers to the display of the full content; it does not relate
        ///   to the visibility of this event item in search results (see IsVisible)
        ///   Default is false
        /// </summary>
        public bool Collapsed { get; set; }

        /// <summary>
        ///   Visibility of this item in search results. False value means it is filtered out of
        ///   search results list
        /// </summary>
        public bool IsVisible { get; set; }

        /// <summary>
        ///   Flag for the deletion confirmation modal
        /// </summary>
        public bool IsDeletionConfirmationVisible { get; set; }

        public bool IsEventDeletionInProgress { get; set; }

        /// <summary>
        /// Starts null until assigned.
        /// </summary>
        public RawEvent RawEvent { get; set; }
    }
}
