/*
 * Keeps a single process-wide registry of named playlists, each an ordered list of timed commands.
 * Playlists are created and removed by id, commands are appended with Include, and the two
 * enumerators read the commands back in insertion order. Each public method that touches the
 * playlist list locks it, so calls from several threads are serialised.
 */
using System;
using System.Collections.Generic;

namespace SELREFEN.I2.RenderController.Galvavik
{
    class GalvavikCommandLog
    {
        private static readonly GalvavikCommandLog instance = new GalvavikCommandLog();

        public static GalvavikCommandLog Instance { get { return instance; } }

        private class Playlist : List<GalvavikTimedCommand>
        {
            private readonly string id;

            public Playlist(string id)
            {
                this.id = id;
            }

            public string Id { get { return id; } }
            
        }

        private List<Playlist> playlists = new List<Playlist>();

        public void AddPlaylist(string playlistId)
        {
            lock (playlists)
            {
                int idx = IndexOf(playlistId);
                // Ids are unique: adding an existing id throws, while RemovePlaylist silently
                // ignores an unknown one.
                if (idx >= 0)
                {
                    throw new ApplicationException(string.Format("Playlist '{0}' already exists", playlistId));
                }

                playlists.Add(new Playlist(playlistId));
            }
        }

        public void RemovePlaylist(string playlistId)
        {
            lock (playlists)
            {
                int idx = IndexOf(playlistId);
                if (idx < 0)
                {
                    return;
                }

                playlists.RemoveAt(idx);
            }
        }

        public void Include(string playlistId, GalvavikTimedCommand cmd)
        {
            lock (playlists)
            {
                // Appending to an unknown playlist throws rather than creating the playlist.
                Playlist list = FindPlaylist(playlistId);
                if (list == null)
                {
                    throw new ApplicationException(string.Format("Playlist '{0}' not found", playlistId));
                }
                list.Add(cmd);
            }
        }

        public IEnumerable<GalvavikTimedCommand> PlaylistCommands(string playlistId)
        {
            // Because this method is an iterator, the lock is taken on the first MoveNext and held
            // until enumeration ends or the enumerator is disposed; an unknown id yields an empty
            // sequence.
            lock (playlists)
            {
                Playlist list = FindPlaylist(playlistId);
                if (list == null)
                    yield break;

                foreach (var c in list)
                    yield return c;
            }
        }

        public IEnumerable<GalvavikTimedCommand> AllPlaylistCommands()
        {
            lock (playlists)
            {
                // Commands come out playlist by playlist in creation order, and within each
                // playlist in insertion order.
                foreach (var pl in playlists)
                {
                    foreach (var c in pl)
                    {
                        yield return c;
                    }
                }
            }
        }

        /// <summary>
        /// Callers must already hold the lock; ids are compared with ordinal string equality, so a
        /// null id matches only a null id.
        /// </summary>
        private int IndexOf(string playlistId)
        {
            return playlists.FindIndex(p => p.Id == playlistId);
        }

        private Playlist FindPlaylist(string playlistId)
        {
            int idx = IndexOf(playlistId);
            if (idx < 0)
                return null;

            return playlists[idx];
        }
    }
}
