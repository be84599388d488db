/*
 * Permanently clears the Sent Items and Deleted Items folders. It tries one server-side
 * Folder.Empty call per folder and falls back to hard-deleting items one at a time through the
 * shared FolderEnumerator when the server version does not support emptying.
 */
using System;
using libSMARTLogCLIWrapper;
using Microsoft.Exchange.WebServices.Data;

namespace PelmeTor
{
    class ExhangeGarbageCollector : ExchangeMailFolder
    {
        public ExhangeGarbageCollector(ExchangeWebServices exchangeWebService) : base(exchangeWebService) {}


        /// <summary>
        /// Returns true even when a folder could not be emptied, because those failures appear only
        /// in the log.
        /// </summary>
        public bool EmptySendAndDeleteFolder()
        {
            EmptyFolderItems(WellKnownFolderName.SentItems);
            EmptyFolderItems(WellKnownFolderName.DeletedItems);
            return true;
        }


        #region PrivateMethods
        private void ProcessFolderItem(Item item)
        {
            item.Delete(DeleteMode.HardDelete);
        }


        private void EmptyFolderItems(WellKnownFolderName folderName)
        {
            try
            {
                DeleteAllItems(folderName);
            
            }
            catch (ServiceVersionException)
            {
                // Folder.Empty throws ServiceVersionException on servers older than it requires.
                // In that case every item is listed with no filter and no property set, and each
                // item is deleted on its own.
                DeleteItemByItem(folderName);
                return;
            }
            catch (Exception e)
            {
                Logger.Log(PBLogLevel.LOG_ERROR, "Unable to empty the folder " + folderName + " ." + e.Message);
                
            }
        }


        private void DeleteAllItems(WellKnownFolderName folderName)
        {
            var folder = Folder.Bind(m_ExchangeWebService.GetExchangeWebServices(), folderName);
            folder.Empty(DeleteMode.HardDelete, true);
        }


        private void DeleteItemByItem(WellKnownFolderName folderName)
        {
            m_folderEnumerator.EnumerateAllFolderItems(folderName, null , null, ProcessFolderItem);
        }
        #endregion
    }
}
