/*
 * Finds items stored locally whose ids are absent from the ids reported as changed remotely,
 * builds fresh deltas for them and commits those deltas to the delta store. CommitAsync first
 * calls GetFilteredIds against syncOpData.RemoteChangedIds, then passes the surviving ids to
 * CreateRemoteMissingItemsWithLocalItems, and writes the result under TStoreDelta. It reads
 * RemoteChangedIds rather than fetching them, so in the pipeline a behaviour that fills that list,
 * such as FetchRemoteChangedIdsBehaviour, must run before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Store;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Delta;

namespace quaritor.Neptune.Sync.Behaviours
{
    [PreBatchBehaviour]
    public class CreateRemoteMissingItemsWithLocalItemsBehaviour<TStoreDelta> : IBehaviour
    {
        private readonly INeptuneStore _store;

        public CreateRemoteMissingItemsWithLocalItemsBehaviour(INeptuneStore store)
        {
            _store = store;
        }

        [BehaviourCommit]
        [PreBatchBehaviour]
        public async Task CommitAsync(SyncOpData syncOpData, PipeContext pipeContext)
        {
            var filterResults = await SyncRemoteMissingItemsSupport.GetFilteredIds(syncOpData.SubjectType, _store, syncOpData.RemoteChangedIds);

            if (!filterResults.Any())
            {
                pipeContext.AddMessage($"No missing items found online\nRemoteIds: {syncOpData.RemoteChangedIds.Count}");
                return;
            }

            var newDeltas = await SyncRemoteMissingItemsSupport.CreateRemoteMissingItemsWithLocalItems(syncOpData.SubjectType, _store, filterResults);
            pipeContext.AddMessage($"Created Deltas {newDeltas.Count} for Items not found online and missing local Delta's\n" +
                                   $"RemoteIds: {syncOpData.RemoteChangedIds.Count}");

            // Returns without touching the store when no deltas were produced, so the commit call
            // never receives an empty list.
            if (!(newDeltas.Count > 0))
                return;

            // Cast<object> turns the IStoreDelta list into the untyped list that the store's
            // CommitAsync takes, with TStoreDelta naming the target type.
            await _store.CommitAsync(typeof(TStoreDelta), newDeltas.Cast<object>().ToList());
        }
    }

    public static class SyncRemoteMissingItemsSupport
    {
        public static async Task<List<string>> GetFilteredIds<T>(INeptuneStore store, List<string> filterIds)
        {
            return await GetFilteredIds(typeof(T), store, filterIds);
        }
        
        public static async Task<List<string>> GetFilteredIds(Type subjectType, INeptuneStore store, List<string> filterIds)
        {
            // Except has set semantics, so it both removes remote ids and drops duplicates; for
            // local ["a","b","b","c"] and remote ["b"] the result is ["a","c"].
            var filterResults = (await store.GetNIds(subjectType).ConfigureAwait(false)).Except(filterIds).ToList();
            if (!filterResults.Any())
            {
                return new List<string>();
            }

            return filterResults;
        }

        public static async Task<List<IStoreDelta>> CreateRemoteMissingItemsWithLocalItems<T>(INeptuneStore store, List<string> idsNotOnServer)
        {
            return await CreateRemoteMissingItemsWithLocalItems(typeof(T), store, idsNotOnServer);
        }
        
        public static async Task<List<IStoreDelta>> CreateRemoteMissingItemsWithLocalItems(Type subjectType, INeptuneStore store, List<string> idsNotOnServer)
        {
            var getItems = await store.GetAsync(subjectType, idsNotOnServer);
            // Builds one parameterless-constructed instance of subjectType for each fetched item,
            // giving ProcessItems a list the same length as getItems.Items; a type without a
            // public parameterless constructor makes Activator.CreateInstance throw.
            var itemsMatchingOnlineMissing = getItems.Items.Select(x => Activator.CreateInstance(subjectType)).ToList();
            var newDeltas = new List<IStoreDelta>();
            return DeltaProcessUtils.ProcessItems(subjectType, getItems.Items, itemsMatchingOnlineMissing, newDeltas);
        }
    }
}
