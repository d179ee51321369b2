/*
 * Holds the latest update info and a bounded history of update attempts as immutable lists, and
 * writes each change back through its storage. The constructor loads both storages once, and a
 * failed load is logged and leaves that list empty. Each change builds a new list, swaps it in and
 * saves it in full. The getters read only the in-memory lists, so later changes made directly in
 * storage are not seen.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Foundation.Annotations;
using Foundation.Vpn.ServiceDiscovery;
using NLog;

namespace Foundation.Update
{
    internal sealed class UpdateHistorian : IUpdateHistorian
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly IEnumerableStorage<UpdateInfo> _updateInfoStorage;
        private readonly IEnumerableStorage<UpdateAttempt> _updateAttemptStorage;
        private readonly int _attemptsToKeep;

        /// <summary>
        /// Swapped whole on each change rather than edited, so a caller holding the old list sees
        /// it unchanged.
        /// </summary>
        private ImmutableList<UpdateInfo> _updateInfos;
        private ImmutableList<UpdateAttempt> _updateAttempts;

        public UpdateHistorian(IEnumerableStorage<UpdateInfo> updateInfoStorage,
                               IEnumerableStorage<UpdateAttempt> updateAttemptStorage,
                               int attemptsToKeep)
        {
            _updateInfos = ImmutableList<UpdateInfo>.Empty;
            _updateAttempts = ImmutableList<UpdateAttempt>.Empty;

            _updateInfoStorage = Check.NotNull(updateInfoStorage, nameof(updateInfoStorage));
            _updateAttemptStorage = Check.NotNull(updateAttemptStorage,
                                                  nameof(updateAttemptStorage));
            // Not checked: zero keeps no attempts, and a negative value makes RemoveRange in
            // SaveUpdateAttempt throw.
            _attemptsToKeep = attemptsToKeep;

            // Storage is read here, once, during construction.
            LoadStorages();
        }

        public void ClearUpdateInfos()
        {
            _updateInfos = ImmutableList<UpdateInfo>.Empty;

            SaveUpdateInfos();
        }

        public void SaveUpdateInfo(UpdateInfo updateInfo)
        {
            Check.NotNull(updateInfo, nameof(updateInfo));

            // Replaces rather than appends, so after a save only this info is held.
            _updateInfos = ImmutableList<UpdateInfo>.Empty.Add(updateInfo);

            SaveUpdateInfos();
        }

        public void SaveUpdateAttempt(UpdateAttempt updateAttempt)
        {
            Check.NotNull(updateAttempt, nameof(updateAttempt));

            List<UpdateAttempt> list = _updateAttempts.ToList();
            list.Add(updateAttempt);

            // Drops the oldest entries from the front: with a limit of 3 and [a,b,c], adding d
            // leaves [b,c,d].
            if (list.Count > _attemptsToKeep)
            {
                list.RemoveRange(0, list.Count - _attemptsToKeep);
            }

            _updateAttempts = ImmutableList<UpdateAttempt>.Empty.AddRange(list);

            SaveUpdateAttempts();
        }

        public UpdateInfo GetLastUpdateInfo()
        {
            // Null when nothing loaded or after ClearUpdateInfos.
            return _updateInfos.Count > 0 ? _updateInfos.Last() : null;
        }

        public UpdateAttempt GetLastUpdateAttempt()
        {
            return _updateAttempts.Count > 0 ? _updateAttempts.Last() : null;
        }

        private void SaveUpdateInfos()
        {
            _updateInfoStorage.Save(_updateInfos);
        }

        private void SaveUpdateAttempts()
        {
            _updateAttemptStorage.Save(_updateAttempts);
        }

        private void LoadStorages()
        {
            try
            {
                // Several loaded infos are kept as they are; GetLastUpdateInfo returns the last
                // until the next save replaces them.
                _updateInfos = ImmutableList<UpdateInfo>.Empty.AddRange(_updateInfoStorage.Load());
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "Failed to load update info storage");
                _updateInfos = ImmutableList<UpdateInfo>.Empty;
            }

            try
            {
                // Loaded attempts are not trimmed to _attemptsToKeep until the next
                // SaveUpdateAttempt.
                _updateAttempts = ImmutableList<UpdateAttempt>.Empty.AddRange(_updateAttemptStorage.Load());
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "Failed to load update attempt storage");
                _updateAttempts = ImmutableList<UpdateAttempt>.Empty;
            }
        }
    }
}
