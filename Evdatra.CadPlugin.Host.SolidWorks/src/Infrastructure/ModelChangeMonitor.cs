/*
 * Logs the SolidWorks application's document events: open, new, close and activation change. It
 * also watches custom property changes on exactly one document, the active one. Start subscribes
 * the application events, sets _started and then watches the current ActiveDoc. Stop reverses this
 * and releases the watched document. Each activation change moves the property subscriptions
 * through WatchDocument and Hook, and _document is shared with DocumentTitle, so property messages
 * name the document being watched. Every handler only formats a message, passes it to the log
 * callback and returns 0.
 */
using System;
using SolidWorks.Interop.sldworks;

namespace Evdatra.CadPlugin.Host.SolidWorks.Infrastructure
{
    /// <summary>
    /// While started, reports document opens, creations, closes, activation changes and the active
    /// document's custom property changes to the log callback. Start and Stop may be called
    /// repeatedly.
    /// </summary>
    public sealed class ModelChangeMonitor
    {
        private readonly SldWorks _app;
        private readonly Action<string> _log;
        /// <summary>
        /// The document whose property events are attached, or null when none is. It is held as
        /// object because it may be a part, an assembly, a drawing or something Hook ignores.
        /// </summary>
        private object _document;
        /// <summary>
        /// Guards the event subscriptions: subscribing the same handler twice would log every event
        /// twice.
        /// </summary>
        private bool _started;

        public ModelChangeMonitor(SldWorks app, Action<string> log)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            // A null callback becomes a no-op, so no handler has to check _log.
            _log = log ?? (_ => { });
        }

        public void Start()
        {
            if (_started)
            {
                return;
            }

            _app.ActiveModelDocChangeNotify += OnActiveModelDocChange;
            _app.FileOpenPostNotify += OnFileOpenPost;
            _app.FileNewNotify2 += OnFileNew;
            _app.FileCloseNotify += OnFileClose;
            _started = true;
            // Watches the document already active at Start without waiting for an activation
            // change; it runs after _started is set.
            WatchDocument(_app.ActiveDoc);
        }

        public void Stop()
        {
            if (!_started)
            {
                return;
            }

            _app.ActiveModelDocChangeNotify -= OnActiveModelDocChange;
            _app.FileOpenPostNotify -= OnFileOpenPost;
            _app.FileNewNotify2 -= OnFileNew;
            _app.FileCloseNotify -= OnFileClose;
            // Detaches the property handlers and clears _document, so a later Start attaches to
            // whichever document is active then.
            WatchDocument(null);
            _started = false;
        }

        private int OnActiveModelDocChange()
        {
            // The watched document is switched before logging, so the logged title is the newly
            // active document's.
            WatchDocument(_app.ActiveDoc);
            _log("active document: " + DocumentTitle());
            return 0;
        }

        private int OnFileOpenPost(string fileName)
        {
            _log("opened: " + fileName);
            return 0;
        }

        private int OnFileNew(object newDoc, int docType, string templateName)
        {
            // The new document's title is read from the event argument, not _document. If it is
            // not a ModelDoc2, the title comes out empty. docType is logged as its raw integer.
            _log("new document: type=" + docType + " title=" + (newDoc as ModelDoc2)?.GetTitle());
            return 0;
        }

        private int OnFileClose(string fileName, int reason)
        {
            _log("closed: " + fileName);
            return 0;
        }

        private int OnPropertyAdded(string propName, string configuration, string value, int valueType)
        {
            _log("property added: " + DocumentTitle() + " [" + configuration + "] " + propName + "=" + value);
            return 0;
        }

        private int OnPropertyChanged(string propName, string configuration, string oldValue, string newValue, int valueType)
        {
            _log("property changed: " + DocumentTitle() + " [" + configuration + "] " + propName + ": " + oldValue + " -> " + newValue);
            return 0;
        }

        private int OnPropertyDeleted(string propName, string configuration, string value, int valueType)
        {
            _log("property deleted: " + DocumentTitle() + " [" + configuration + "] " + propName);
            return 0;
        }

        private string DocumentTitle()
        {
            // Empty when nothing is watched or the watched object is not a ModelDoc2.
            return (_document as ModelDoc2)?.GetTitle() ?? string.Empty;
        }

        /// <summary>
        /// Only the active document's property events are watched; the previous one is released.
        /// </summary>
        private void WatchDocument(object document)
        {
            // Reactivating the same document, or going from null to null, leaves the subscriptions
            // as they are.
            if (ReferenceEquals(document, _document))
            {
                return;
            }

            // The old document is detached before the field moves, so it stops reporting; Hook
            // does nothing for null.
            Hook(_document, false);
            _document = document;
            Hook(_document, true);
        }

        /// <summary>
        /// Part, assembly and drawing documents each declare their own property events, so each
        /// type gets its own branch. Any other object, or null, is skipped.
        /// </summary>
        private void Hook(object document, bool attach)
        {
            if (document is PartDoc part)
            {
                if (attach)
                {
                    part.AddCustomPropertyNotify += OnPropertyAdded;
                    part.ChangeCustomPropertyNotify += OnPropertyChanged;
                    part.DeleteCustomPropertyNotify += OnPropertyDeleted;
                }
                else
                {
                    part.AddCustomPropertyNotify -= OnPropertyAdded;
                    part.ChangeCustomPropertyNotify -= OnPropertyChanged;
                    part.DeleteCustomPropertyNotify -= OnPropertyDeleted;
                }
            }
            else if (document is AssemblyDoc assembly)
            {
                if (attach)
                {
                    assembly.AddCustomPropertyNotify += OnPropertyAdded;
                    assembly.ChangeCustomPropertyNotify += OnPropertyChanged;
                    assembly.DeleteCustomPropertyNotify += OnPropertyDeleted;
                }
                else
                {
                    assembly.AddCustomPropertyNotify -= OnPropertyAdded;
                    assembly.ChangeCustomPropertyNotify -= OnPropertyChanged;
                    assembly.DeleteCustomPropertyNotify -= OnPropertyDeleted;
                }
            }
            else if (document is DrawingDoc drawing)
            {
                if (attach)
                {
                    drawing.AddCustomPropertyNotify += OnPropertyAdded;
                    drawing.ChangeCustomPropertyNotify += OnPropertyChanged;
                    drawing.DeleteCustomPropertyNotify += OnPropertyDeleted;
                }
                else
                {
                    drawing.AddCustomPropertyNotify -= OnPropertyAdded;
                    drawing.ChangeCustomPropertyNotify -= OnPropertyChanged;
                    drawing.DeleteCustomPropertyNotify -= OnPropertyDeleted;
                }
            }
        }
    }
}
