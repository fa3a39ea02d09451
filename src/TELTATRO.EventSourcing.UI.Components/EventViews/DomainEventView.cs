/*
 * Renders one stored domain event and works out which of its properties are file attachments. On
 * each parameter change, OnParametersSet finds the event's CLR type by name through reflection and
 * reads properties marked with FileAttachmentAttribute. It pulls each attachment's name, URL and
 * content type out of RawEvent.Data and stores them in _files. After the first render, a JS module
 * supplies the browser's timezone offset, which DisplayDate uses unless an explicit UITimeZone is
 * given. Disposal releases that module and swallows any errors.
 */
using TELTATRO.CQRS.Core.Attributes;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.Data.Core.Dictionaries;
using TELTATRO.EventSourcing.UI.Components.Internal;
using TELTATRO.EventSourcing.UI.Components.JsModules;
using TELTATRO.EventSourcing.UI.Components.PresentationLogic;
using TELTATRO.Common.Logging;
using Humanizer;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NodaTime;
using TELTATRO.Common;
using YamlDotNet.Core.Tokens;
using TELTATRO.Common.OtherExtensions;
using Microsoft.JSInterop;

namespace TELTATRO.EventSourcing.UI.Components.EventViews
{
    public partial class DomainEventView : EventSourcingComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Created only on first render, so it stays null if the component is disposed before that;
        /// DisposeAsyncCore checks for this.
        /// </summary>
        private TimezoneOffsetJsModule _timezoneOffsetJsModule;
        /// <summary>
        /// Minutes subtracted from UTC by DisplayDateInBrowserTimezone; it stays 0 until the first
        /// render completes.
        /// </summary>
        private int _browserTimezoneOffset;
        /// <summary>
        /// Becomes true only after the offset has been read, so dates shown before then would use
        /// an offset of 0.
        /// </summary>
        private bool _isReadyToShowDates;

        // Track whether geo-location has been retrieved
        private (decimal Lat, decimal Long)? _geoLocation;

        [Inject]
        IJSRuntime JSRuntime { get; set; }

        [Inject]
        IErrorLogger ErrorLogger { get; set; }


        [Parameter]
        public string ContentKeyName { get; set; }

        /// <summary>
        /// A parent that passes its own array replaces this whole default list rather than adding
        /// to it.
        /// </summary>
        [Parameter]
        public string[] ExcludeEventPropertiesFromEventView { get; set; } = new string[] { "AggregateID", "ID", "Created", "CreatedBy", "IsArchived", "EventName", "_id" };
        [Parameter]
        public RenderFragment TopPlaceholder { get; set; }

        [Parameter]
        public RenderFragment BottomPlaceholder { get; set; }

        [Parameter]
        public RawEvent RawEvent { get; set; }

        [Parameter]
        public bool IsCompact { get; set; }

        [Parameter]
        public bool ShowAllEventProperties { get; set; }

        [Parameter]
        public EventCallback OnDeleteCallback { get; set; }

        // File attachments state: (Name, URL, IsImage)
        private Dictionary<string, (string FileName, string FileUrl, bool FileIsImage)> _files = new Dictionary<string, (string, string, bool)>();

        [Parameter]
        public DateTimeZone UITimeZone { get; set; }

        [Parameter]
        public bool IsDebugMode { get; set; }

        /// <summary>
        /// When a zone is supplied, DisplayDate formats with NodaTime and ignores the browser
        /// offset entirely.
        /// </summary>
        private bool ShouldUseExplicitTimezone => UITimeZone != null;

        protected override void OnParametersSet()
        {
            // Cleared first so attachments from a previous RawEvent do not linger, and so an event
            // with no name ends with an empty set.
            _files.Clear();
            if (RawEvent is not null && !string.IsNullOrEmpty(RawEvent.EventName))
            {
                try
                {
                    string eventTypeName = RawEvent.EventName;
                    // Scans every type in every loaded assembly, matching full or simple name; the
                    // first match wins, so two types sharing a simple name resolve to whichever is
                    // enumerated first.
                    Type? eventType = AppDomain.CurrentDomain.GetAssemblies()
                        .SelectMany(a => a.GetTypes())
                        .FirstOrDefault(t => t.FullName == eventTypeName || t.Name == eventTypeName);

                    if (eventType is not null)
                    {
                        foreach (var property in eventType.GetProperties())
                        {
                            // Passing true also finds the attribute when it is inherited.
                            var fileAttachmentAttribute = property.GetCustomAttributes(typeof(FileAttachmentAttribute), true)
                                                                  .FirstOrDefault() as FileAttachmentAttribute;

                            if (fileAttachmentAttribute is not null)
                            {
                                string fileIdPropName = property.Name;
                                // The property's value must exist in Data under the property's own
                                // name and be non-null.
                                if (RawEvent.Data.ContainsKey(fileIdPropName) && RawEvent.Data[fileIdPropName] is not null)
                                {
                                    object fileValue = RawEvent.Data[fileIdPropName];
                                    // Builds dotted paths: a property "Invoice" with
                                    // NamePropertyName "Name" gives "Invoice.Name", which
                                    // GetNestedPropertyValue then reads.
                                    string nameKey = $"{fileIdPropName}.{fileAttachmentAttribute.NamePropertyName}";
                                    string urlKey = $"{fileIdPropName}.{fileAttachmentAttribute.UrlPropertyName}";
                                    string contentTypeKey = $"{fileIdPropName}.{fileAttachmentAttribute.ContentTypePropertyName}";

                                    string attachmentName = RawEvent.Data.GetNestedPropertyValue(nameKey);
                                    string attachmentUrl = RawEvent.Data.GetNestedPropertyValue(urlKey);
                                    string attachmentContentType = RawEvent.Data.GetNestedPropertyValue(contentTypeKey);

                                    // Name and URL are both required; a missing content type only
                                    // makes isImage false.
                                    if (!string.IsNullOrEmpty(attachmentName) && !string.IsNullOrEmpty(attachmentUrl))
                                    {
                                        bool isImage = TestIfImageContentType(attachmentContentType);
                                        // Keyed by file name, so if two properties carry the same
                                        // name, the later one overwrites the earlier.
                                        _files[attachmentName] = (attachmentName, attachmentUrl, isImage);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Any exception, including one from GetTypes, is logged and not rethrown,
                    // leaving _files as filled up to that point.
                    ErrorLogger.AddToErrorLog(exc, LogMetaData.None);
                }
            }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // JS interop runs here and only once, so later renders reuse the same offset.
            if (firstRender)
            {
                _timezoneOffsetJsModule = new TimezoneOffsetJsModule(JSRuntime);
                await _timezoneOffsetJsModule.LoadJsModule();
                _browserTimezoneOffset = await _timezoneOffsetJsModule.GetTimezoneOffset();

                _isReadyToShowDates = true;

                // The offset and the flag are both set before UpdateUI runs, so it sees the final
                // state.
                await UpdateUI();
            }

        }

        private bool TestIfImageContentType(string contentType)
        {
            // Exact case-insensitive match only: "IMAGE/PNG" counts, but "image/svg+xml" or a
            // value with parameters appended does not.
            return contentType is not null && new[] { "image/png", "image/jpeg", "image/gif", "image/webp" }
                .Any(q => q.Equals(contentType, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        ///   Example: SyncedToken => Synced Token
        /// </summary>
        /// <param name="evt"></param>
        /// <returns></returns>
        private string GetHumanizedEventName(RawEvent evt)
        {
            // "My.Events.SyncedToken" is cut to "SyncedToken", humanized to "Synced token", then
            // title-cased to "Synced Token"; with no dot, LastIndexOf gives -1, so the whole name
            // is kept.
            return evt.EventName.Substring(evt.EventName.LastIndexOf('.') + 1)
                                .Humanize()
                                .Transform(To.TitleCase);
        }

        private async Task OnDeleteClick()
        {
            // Does nothing when no parent handler is bound.
            if (OnDeleteCallback.HasDelegate)
                await OnDeleteCallback.InvokeAsync(null);
        }

        /// <summary>
        ///   Adds an empty entry for the attachment's file id if none exists yet
        /// </summary>
        /// <param name="files"></param>
        /// <param name="attachmentKey"></param>
        private void PushEmptyFileForAttachmentIfNotAlready(IDictionary<string, (string FileName, string FileUrl, bool FileIsImage)> files, string attachmentKey)
        {
            // "AttachmentName-abc" maps to key "abc"; an existing entry is left untouched,
            // otherwise a (null, null, false) placeholder is added.
            var fileIdKey = GetFileIdFromAttachmentKey(attachmentKey);
            if (!files.ContainsKey(fileIdKey))
            {
                files.Add(fileIdKey, (null, null, false));
            }
        }

        /// <summary>
        ///   Output string using the correct timezone for the format to use
        /// </summary>
        /// <param name="utcDate"></param>
        /// <param name="formatInBrowser"></param>
        /// <param name="formatExplicitTZ"></param>
        /// <returns></returns>
        private string DisplayDate(DateTime utcDate, string formatInBrowser = "G", string formatExplicitTZ = "M'/'d'/'uuuu HH':'mm':'ss")
        {
            if (ShouldUseExplicitTimezone)
            {
                // Instant.FromDateTimeUtc throws unless utcDate has DateTimeKind.Utc; a null
                // format provider uses the current culture.
                ZonedDateTime zoned = Instant.FromDateTimeUtc(utcDate).InZone(UITimeZone);
                return zoned.ToString(formatExplicitTZ, null);
            }
            else
            {
                return DisplayDateInBrowserTimezone(utcDate, formatInBrowser);
            }
        }

        /// <summary>
        ///   Shifts the UTC date by the browser's timezone offset and formats it
        /// </summary>
        /// <param name="utcDate"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        private string DisplayDateInBrowserTimezone(DateTime utcDate, string format = "G")
        {
            // With an offset of 300, 14:00 UTC becomes 09:00; with -120, it becomes 16:00.
            return utcDate.AddMinutes(-1 * _browserTimezoneOffset).ToString(format);
        }

        /// <summary>
        ///   "AttachmentName-FileId" => "FileId"
        /// </summary>
        /// <param name="attachmentKey"></param>
        /// <returns></returns>
        private string GetFileIdFromAttachmentKey(string attachmentKey)
        {
            // Each prefix is removed anywhere in the string regardless of case, so
            // "attachmentUrl-42" gives "42"; a key with no prefix is returned unchanged.
            return attachmentKey.Replace("AttachmentName-", "", StringComparison.OrdinalIgnoreCase)
                                .Replace("AttachmentUrl-", "", StringComparison.OrdinalIgnoreCase)
                                .Replace("AttachmentContentType-", "", StringComparison.OrdinalIgnoreCase);
        }

        public async ValueTask DisposeAsync()
        {

            try
            {
                // Errors are swallowed so that disposal never throws.
                await DisposeAsyncCore();
            }
            catch { }
            GC.SuppressFinalize(this);
        }

        public async ValueTask DisposeAsyncCore()
        {
            try
            {
                if (_timezoneOffsetJsModule is not null)
                {
                    await _timezoneOffsetJsModule.DisposeAsync();
                }
            }
            catch { }
        }
    }
}
