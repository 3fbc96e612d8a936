/*
 * Connects the add-in to SolidWorks. Four application notifications and the command group are
 * joined together and released together, while save notifications follow only the active document.
 * _saveEventDocument and _saveEventDocumentType describe that single joined document and must
 * change as a pair, because JoinSaveEvents picks the interface to cast to, and the handlers to add
 * or remove, from the stored type. The command group is built by reflection over this class's On*
 * methods, and the tab name is kept at creation so that removal finds the same tabs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Evdatra.CadPlugin.Core.Contracts;
using Evdatra.CadPlugin.Host.SolidWorks.Infrastructure;
using SWCONST = SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace Evdatra.CadPlugin.Host.SolidWorks.Addin
{
    /// <summary>
    /// SolidWorks event wiring and the add-in's command group.
    /// </summary>
    public sealed partial class SolidWorksUnifiedAddin
    {
        /// <summary>
        /// Passed both to CreateCommandGroup2 and to RemoveCommandGroup2; the two must stay equal
        /// for removal to find the group.
        /// </summary>
        private const int CommandGroupId = 1;
        /// <summary>
        /// Each listed document type gets its own copy of the command tab, created and removed in
        /// the same loop.
        /// </summary>
        private static readonly int[] CommandTabDocumentTypes =
        {
            (int)SWCONST.swDocumentTypes_e.swDocPART,
            (int)SWCONST.swDocumentTypes_e.swDocASSEMBLY,
            (int)SWCONST.swDocumentTypes_e.swDocDRAWING
        };

        /// <summary>
        /// Keyed by callback method name. A callback missing here shows its raw method name, so a
        /// new public int OnFoo() would appear as "OnFoo".
        /// </summary>
        private static readonly Dictionary<string, string> CommandTitles = new Dictionary<string, string>
        {
            [nameof(OnShowHome)] = "Панель EVDATRA",
            [nameof(OnSelectProject)] = "Выбрать проект",
            [nameof(OnRefreshCatalog)] = "Обновить каталог",
            [nameof(OnSync)] = "Синхронизировать",
            [nameof(OnMigrateAssembly)] = "Импорт в EVDATRA",
            [nameof(OnRepairActiveDocumentIdentity)] = "Восстановить identity",
            [nameof(OnCreateAssemblyPackage)] = "Пакет сборки",
            [nameof(OnCheckout)] = "Checkout",
            [nameof(OnCheckin)] = "Check-in",
            [nameof(OnReleaseLock)] = "Снять lock",
            [nameof(OnShowLockStatus)] = "Статус lock",
            [nameof(OnOpenProductFolder)] = "Папка изделия",
            [nameof(OnSettings)] = "Настройки",
            [nameof(OnShowLog)] = "Журнал"
        };

        /// <summary>
        /// Kept from AddCommandGroup so RemoveCommandGroup looks tabs up by the name they were
        /// created under, even if the setting changes in between.
        /// </summary>
        private string _commandTabName = string.Empty;

        /// <summary>
        /// Joins the application's notifications to their handlers and adds the command group.
        /// </summary>
        private void SubscribeAppEvents()
        {
            _swApp.OnIdleNotify += OnIdleNotify;
            _swApp.ActiveDocChangeNotify += OnActiveDocChangeNotify;
            _swApp.FileOpenPostNotify += OnFileOpenPostNotify;
            _swApp.FileNewNotify2 += OnFileNewNotify2;
            AddCommandGroup();
        }

        private void UnsubscribeAppEvents()
        {
            // With no application object there is nothing to detach, and command group removal is
            // skipped as well.
            if (_swApp == null)
            {
                return;
            }

            _swApp.OnIdleNotify -= OnIdleNotify;
            _swApp.ActiveDocChangeNotify -= OnActiveDocChangeNotify;
            _swApp.FileOpenPostNotify -= OnFileOpenPostNotify;
            _swApp.FileNewNotify2 -= OnFileNewNotify2;
            RemoveCommandGroup();
        }

        /// <summary>
        /// Only the active document's save events are joined. A document already joined is left
        /// as it is; the previously joined one is released first.
        /// </summary>
        private void SubscribeActiveDocumentSaveEvents()
        {
            object document = _swApp?.ActiveDoc;
            if (document == null || ReferenceEquals(document, _saveEventDocument))
            {
                return;
            }

            // The previous document is released before the fields are overwritten, because
            // JoinSaveEvents(false) reads them to know what to detach.
            UnsubscribeActiveDocumentSaveEvents();
            // ModelDoc2.GetType here is the SolidWorks document type number, not the .NET type; it
            // is stored as the switch key for JoinSaveEvents.
            _saveEventDocumentType = ((ModelDoc2)document).GetType();
            _saveEventDocument = document;
            // Attaching runs only after both fields name the new document, since JoinSaveEvents
            // casts _saveEventDocument by _saveEventDocumentType.
            JoinSaveEvents(true);
        }

        private void UnsubscribeActiveDocumentSaveEvents()
        {
            if (_saveEventDocument == null)
            {
                return;
            }

            // Detaching runs while the fields still describe the joined document. Resetting the
            // type to 0 afterwards leaves no case matching.
            JoinSaveEvents(false);
            _saveEventDocument = null;
            _saveEventDocumentType = 0;
        }

        private void JoinSaveEvents(bool attach)
        {
            // A type other than part, assembly or drawing matches no case, so such a document is
            // recorded but gets no handlers.
            switch (_saveEventDocumentType)
            {
                case (int)SWCONST.swDocumentTypes_e.swDocPART:
                    PartDoc part = (PartDoc)_saveEventDocument;
                    if (attach)
                    {
                        part.FileSaveAsNotify2 += OnPartFileSaveAsNotify2;
                        part.FileSavePostNotify += OnPartFileSavePostNotify;
                    }
                    else
                    {
                        part.FileSaveAsNotify2 -= OnPartFileSaveAsNotify2;
                        part.FileSavePostNotify -= OnPartFileSavePostNotify;
                    }

                    break;
                case (int)SWCONST.swDocumentTypes_e.swDocASSEMBLY:
                    AssemblyDoc assembly = (AssemblyDoc)_saveEventDocument;
                    if (attach)
                    {
                        assembly.FileSaveAsNotify2 += OnAssemblyFileSaveAsNotify2;
                        assembly.FileSavePostNotify += OnAssemblyFileSavePostNotify;
                    }
                    else
                    {
                        assembly.FileSaveAsNotify2 -= OnAssemblyFileSaveAsNotify2;
                        assembly.FileSavePostNotify -= OnAssemblyFileSavePostNotify;
                    }

                    break;
                case (int)SWCONST.swDocumentTypes_e.swDocDRAWING:
                    DrawingDoc drawing = (DrawingDoc)_saveEventDocument;
                    if (attach)
                    {
                        drawing.FileSaveAsNotify2 += OnDrawingFileSaveAsNotify2;
                        drawing.FileSavePostNotify += OnDrawingFileSavePostNotify;
                    }
                    else
                    {
                        drawing.FileSaveAsNotify2 -= OnDrawingFileSaveAsNotify2;
                        drawing.FileSavePostNotify -= OnDrawingFileSavePostNotify;
                    }

                    break;
            }
        }

        /// <summary>
        /// One command per public parameterless int On* callback except OnEnable, shown in the
        /// menu, the toolbar and a tab named CommandTabName for parts, assemblies and drawings.
        /// </summary>
        private void AddCommandGroup()
        {
            PluginSettings settings = _service.LoadSettings();
            CommandManager commandManager = _swApp.GetCommandManager(_cookie);
            int errors = 0;
            // A position of -1 lets SolidWorks place the group, and true asks it to ignore any
            // saved earlier layout for this group id.
            CommandGroup group = commandManager.CreateCommandGroup2(CommandGroupId, PluginName, "EVDATRA CAD", "Команды EVDATRA CAD", -1, true, ref errors);
            // DeclaredOnly limits the search to methods declared on this class, across all its
            // partial files. The filter keeps public instance methods named On* with no parameters
            // and an int return, minus OnEnable, which is the enable callback for the items.
            MethodInfo[] callbacks = GetType()
                .GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(m => m.Name.StartsWith("On") && m.Name != nameof(OnEnable) && m.ReturnType == typeof(int) && m.GetParameters().Length == 0)
                .ToArray();
            var indexes = new int[callbacks.Length];
            for (int i = 0; i < callbacks.Length; i++)
            {
                string title = CommandTitles.TryGetValue(callbacks[i].Name, out string known) ? known : callbacks[i].Name;
                // The callback is passed by method name, with OnEnable as the enable method. The
                // loop index is the item's user id, and indexes keeps each returned item index in
                // callback order.
                indexes[i] = group.AddCommandItem2(title, -1, title, title, 0, callbacks[i].Name, nameof(OnEnable), i, (int)(SWCONST.swCommandItemType_e.swMenuItem | SWCONST.swCommandItemType_e.swToolbarItem));
            }

            group.HasToolbar = true;
            group.HasMenu = true;
            // The group is activated before get_CommandID is called below, since command ids are
            // read from the activated group.
            group.Activate();

            int[] ids = indexes.Select(index => group.get_CommandID(index)).ToArray();
            // One text style per id, so the two arrays handed to AddCommands have the same length.
            int[] textTypes = ids.Select(_ => (int)SWCONST.swCommandTabButtonTextDisplay_e.swCommandTabButton_TextBelow).ToArray();
            _commandTabName = settings.CommandTabName;
            foreach (int documentType in CommandTabDocumentTypes)
            {
                // A tab left from an earlier session is replaced, so its buttons are not doubled.
                CommandTab tab = commandManager.GetCommandTab(documentType, _commandTabName);
                if (tab != null)
                {
                    commandManager.RemoveCommandTab(tab);
                }

                // Each new tab gets one box holding all the commands, with the text shown below
                // each button.
                commandManager.AddCommandTab(documentType, _commandTabName).AddCommandTabBox().AddCommands(ids, textTypes);
            }

            AddinLogger.Log("Command group created: commands=" + callbacks.Length + " tab=" + _commandTabName);
        }

        private void RemoveCommandGroup()
        {
            CommandManager commandManager = _swApp.GetCommandManager(_cookie);
            foreach (int documentType in CommandTabDocumentTypes)
            {
                CommandTab tab = commandManager.GetCommandTab(documentType, _commandTabName);
                if (tab != null)
                {
                    commandManager.RemoveCommandTab(tab);
                }
            }

            // Tabs are removed first, then the group itself, under the same CommandGroupId that
            // AddCommandGroup created it with.
            commandManager.RemoveCommandGroup2(CommandGroupId, true);
        }
    }
}
