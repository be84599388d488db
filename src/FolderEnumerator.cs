/*
 * Walks Exchange folders through EWS FindItems and hands each item to a caller-supplied delegate.
 * One path pages through a whole folder and only runs a callback per item. Another fills an array
 * of sBRIDGIT_CONFERENCE records from a single page of a folder, and a third does the same for the
 * calendar within a CalendarView. Each path loads properties in one batch per result set before
 * its callbacks run, logs an exception from one callback and carries on, and the array paths
 * replace a null output array with an empty one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using libSMARTLogCLIWrapper;
using Microsoft.Exchange.WebServices.Data;

namespace PelmeTor
{
    internal class FolderEnumerator
    {
        /// <summary>
        /// Fills the ref slot the enumerator hands it for one item; the slot is an element of the
        /// output array, so the callback writes in place.
        /// </summary>
        public delegate void GetMeetingFromFolderItem(Item folderItem, ref sBRIDGIT_CONFERENCE bridgitConference);

        public delegate void ProcessFolderItem(Item folderItem);

        protected ExchangeWebServices m_ExchangeWebService;

        public FolderEnumerator(ExchangeWebServices exchangeWebService)
        {
            m_ExchangeWebService = exchangeWebService;
        }


        /// <summary>
        /// Returns false only when a find or load request fails, and then no callback has run; a
        /// failing callback is logged by ProcessItem and still counts as success. With a page size
        /// of 100 and 250 matching items, three requests are made before the 250 callbacks run.
        /// </summary>
        public bool EnumerateAllFolderItems(WellKnownFolderName folderName, PropertySet propSet, SearchFilter searchFilter,
                                            ProcessFolderItem callbackMethod)
        {
            try
            {
                var view = new ItemView(m_ExchangeWebService.GetEWSPageSize());
                if (propSet != null)
                    view.PropertySet = propSet;
                FindItemsResults<Item> findResults;
                List<Item> folderItems = new List<Item>();
                do
                {
                    findResults = m_ExchangeWebService.GetExchangeWebServices().FindItems(folderName, searchFilter, view);
                    LoadExchangePropertiesForItems(findResults, view.PropertySet);
                    folderItems.AddRange(findResults.Items);
                    // Advances the offset by one page size, e.g. with a page size of 100 the
                    // second request starts at item 100. The callbacks run only after the last
                    // page, because deleting items during the walk would shift the later ones
                    // toward lower offsets.
                    view.Offset += m_ExchangeWebService.GetEWSPageSize();
                } while (findResults.MoreAvailable);
                foreach (Item folderItem in folderItems)
                {
                    ProcessItem(folderItem, folderName, callbackMethod);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Log(PBLogLevel.LOG_ERROR,
                           "Unable enumerate all items in the folder " + folderName + " " + e.Message);
            }
            return false;
        }


        /// <summary>
        /// Makes one FindItems request from offset zero, so at most one page of items is read and
        /// MoreAvailable is not followed. The array has one slot per found item in result order. A
        /// slot whose callback throws keeps its default value: with three items and a failure on
        /// the second, slot 1 stays default and true is still returned.
        /// </summary>
        public bool EnumerateFolderItems(WellKnownFolderName folderName, PropertySet propSet, SearchFilter searchFilter,
                                         GetMeetingFromFolderItem callbackMethod,
                                         out sBRIDGIT_CONFERENCE[] bridgitConferences)
        {
            int i = 0;
            bridgitConferences = null;

            try
            {
                var view = new ItemView(m_ExchangeWebService.GetEWSPageSize());
                if (propSet != null)
                    view.PropertySet = propSet;
                FindItemsResults<Item> findResults = m_ExchangeWebService.GetExchangeWebServices().FindItems(folderName,
                                                                                                             searchFilter,
                                                                                                             view);
                LoadExchangePropertiesForItems(findResults, view.PropertySet);
                bridgitConferences = new sBRIDGIT_CONFERENCE[findResults.Count()];
                foreach (Item folderItem in findResults.Items)
                {
                    try
                    {
                        callbackMethod.Invoke(folderItem, ref bridgitConferences[i]);
                    }
                    catch (Exception e)
                    {
                        Logger.Log(PBLogLevel.LOG_ERROR, "Failed to process appointment item. " + e.Message);
                    }
                    finally
                    {
                        // Incrementing in finally keeps each slot paired with its item even when
                        // the callback throws.
                        i++;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Log(PBLogLevel.LOG_ERROR, "Unable Enumerate folder " + folderName + " " + e.Message);
            }
            finally
            {
                // Runs on success and on failure, so the out array is never null on return.
                InitializeBridgitConfStructIfRequired(ref bridgitConferences);
            }
            return false;
        }

        
        /// <summary>
        /// Unlike the folder paths it returns nothing, so callers see a failed bind or search only
        /// as an empty array. The CalendarView sets the date window, and its PropertySet drives the
        /// load step.
        /// </summary>
        public void EnumerateCalendarItems(CalendarView view, GetMeetingFromFolderItem callbackMethod,
                                           out sBRIDGIT_CONFERENCE[] bridgitConferences)
        {
            int i = 0;
            bridgitConferences = null;

            try
            {
                CalendarFolder calendar = CalendarFolder.Bind(m_ExchangeWebService.GetExchangeWebServices(),
                                                              WellKnownFolderName.Calendar);
                FindItemsResults<Appointment> calendarItems = calendar.FindAppointments(view);
                LoadExchangePropertiesForItems(calendarItems, view.PropertySet);
                bridgitConferences = new sBRIDGIT_CONFERENCE[calendarItems.Count()];
                foreach (Appointment calendarItem in calendarItems)
                {
                    try
                    {
                        callbackMethod.Invoke(calendarItem, ref bridgitConferences[i]);
                    }
                    catch (Exception e)
                    {
                        Logger.Log(PBLogLevel.LOG_ERROR, "Failed to process appointment item. " + e.Message);
                    }
                    finally
                    {
                        i++;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(PBLogLevel.LOG_ERROR, "Unable Enumerate calendar folder " + e.Message);
            }
            finally
            {
                InitializeBridgitConfStructIfRequired(ref bridgitConferences);
            }
        }


        #region PrivateMethods

        /// <summary>
        /// Catching here lets one item's failure, such as a delete that throws, be logged without
        /// stopping the remaining callbacks.
        /// </summary>
        private void ProcessItem(Item item, WellKnownFolderName folderName, ProcessFolderItem callbackMethod)
        {
            try
            {
                callbackMethod.Invoke(item);
            }
            catch (Exception e)
            {
                Logger.Log(PBLogLevel.LOG_ERROR, "Unable process the folder (" + folderName + " )." + e.Message);
            }
        }


        /// <summary>
        /// Skips the batch load when there are no items or no property set was given, so a null
        /// propSet means the items keep only what FindItems returned.
        /// </summary>
        private void LoadExchangePropertiesForItems(IEnumerable<Item> items, PropertySet propSet)
        {
            if (items.Count() > 0 && propSet != null)
                m_ExchangeWebService.GetExchangeWebServices().LoadPropertiesForItems(items, propSet);
        }


        /// <summary>
        /// Null here means the failure came before the array was created.
        /// </summary>
        private void InitializeBridgitConfStructIfRequired(ref sBRIDGIT_CONFERENCE[] bridgitConferences)
        {
            if (bridgitConferences == null)
                bridgitConferences = new sBRIDGIT_CONFERENCE[0];
        }

        #endregion
    }
}
