/*
 * Tests PlaybackManager, its engines and ApplicationSchedulerService on the real clock. Helpers
 * write silent WAV files into the data folder, add tracks to the default playlist and Fajr rows to
 * the schedule, and change settings. Each test then starts the system and waits on observed state,
 * status messages, raised events or logged rows. Prayer tests first wait for a chosen second of
 * the Qatar clock, so the scheduled minute is reached while the scheduler is still checking. Event
 * handlers and assertions lock the same lists.
 */
using System.Reflection;
using HotelBGMPlayer.Data;
using HotelBGMPlayer.Models;
using HotelBGMPlayer.Services;
using NAudio.Wave;
using PlaybackState = HotelBGMPlayer.Services.PlaybackState;
using Xunit;

namespace HotelBGMPlayer.Tests
{
    /// <summary>
    /// The playback system as MainWindow joins it: one context shared by the manager and its
    /// logging service, on short silent WAV files played through the audio-device stand-in.
    /// </summary>
    public class PlaybackTests : TestDatabase, IDisposable
    {
        /// <summary>
        /// The helpers below write through their own short-lived contexts, so their rows reach this
        /// shared context only through the database.
        /// </summary>
        private readonly HotelBGMContext _context = new HotelBGMContext();
        private readonly PlaybackManager _manager;
        /// <summary>
        /// Holds StatusMessage texts, and the list below holds TrackChanged track ids, each in the
        /// order raised.
        /// </summary>
        private readonly List<string> _status = new List<string>();
        private readonly List<int> _played = new List<int>();

        public PlaybackTests()
        {
            _manager = new PlaybackManager(_context, new LoggingService(_context));
            _manager.StatusMessage += (s, message) => { lock (_status) _status.Add(message); };
            _manager.TrackChanged += (s, e) => { lock (_played) _played.Add(e.Track.TrackId); };
            // One-second fades and no wait after a prayer keep each prayer cycle short enough for
            // the tests' waits.
            SetSettings(("FadeOutSeconds", "1"), ("FadeInSeconds", "1"), ("BufferAfterPrayerMinutes", "0"));
        }

        public void Dispose()
        {
            // The manager is disposed before the context it was given.
            _manager.Dispose();
            _context.Dispose();
        }

        private static string Wav(double seconds)
        {
            var path = Path.Combine(DataFolder, Guid.NewGuid().ToString("N") + ".wav");
            using var writer = new WaveFileWriter(path, new WaveFormat(8000, 16, 1));
            // 8000 samples a second of 2 bytes each make 16000 bytes per second, so 10 s of
            // silence is 160000 zero bytes.
            var silence = new byte[(int)(seconds * 16000)];
            writer.Write(silence, 0, silence.Length);
            return path;
        }

        /// <summary>
        /// Adds one new active background track per length to the default playlist at SortOrder 1,
        /// 2, 3 in argument order, so tracks[i] in a test is the i-th song in the playlist.
        /// </summary>
        private static List<int> AddBackgroundTracks(params double[] seconds)
        {
            using var context = new HotelBGMContext();
            var playlist = context.Playlists.Single(p => p.IsDefault);
            var items = seconds.Select((length, i) => new PlaylistItem
            {
                Playlist = playlist,
                SortOrder = i + 1,
                Track = new Track { FilePath = Wav(length), DisplayName = $"Track {i + 1}", TrackType = TrackType.Background, IsActive = true }
            }).ToList();
            context.PlaylistItems.AddRange(items);
            context.SaveChanges();
            // TrackId is filled in by SaveChanges, so the ids are read only after it.
            return items.Select(pi => pi.TrackId).ToList();
        }

        /// <summary>A Fajr row at the given Qatar minute, with a default prayer audio at 30 %.</summary>
        private static void AddPrayer(DateTime qatarTime, double audioSeconds = 1)
        {
            using var context = new HotelBGMContext();
            var fajr = context.PrayerTypes.Single(pt => pt.Name == "Fajr");
            // Only the hour and minute are kept: a call at 12:34:20 schedules 12:34, which is why
            // callers first wait for a chosen second.
            context.PrayerSchedules.Add(new PrayerSchedule
            {
                Date = qatarTime.Date, PrayerTypeId = fajr.PrayerTypeId, Enabled = true,
                StartTime = new TimeSpan(qatarTime.Hour, qatarTime.Minute, 0)
            });
            // The 30 % set here is what the prayer test later reads as a reader volume of 0.3.
            context.PrayerAudios.Add(new PrayerAudio
            {
                PrayerTypeId = fajr.PrayerTypeId, VolumePercent = 30, IsDefault = true,
                Track = new Track { FilePath = Wav(audioSeconds), DisplayName = "Adhan", TrackType = TrackType.Prayer, IsActive = true }
            });
            context.SaveChanges();
        }

        /// <summary>
        /// Waits for the Qatar time to reach the given seconds of a minute, away from midnight. The
        /// scheduler checks at start, then every 10 s, once a minute.
        /// </summary>
        private static async Task<DateTime> QatarTimeAtSecond(int from, int to)
        {
            // Staying before 23:55 keeps the chosen minute, and the one or two minutes some tests
            // add to it, on the same Qatar date as the schedule row.
            await WaitUntil(() => QatarNow().Second >= from && QatarNow().Second < to && QatarNow().TimeOfDay < new TimeSpan(23, 55, 0), 360);
            return QatarNow();
        }

        /// <summary>Music already playing when the system starts, as after a user's Play.</summary>
        private async Task PlayBeforeStart()
        {
            // With auto-start off, StartSystemAsync starts no music of its own, so the music
            // playing at start comes from the two calls below.
            SetSettings(("AutoStartPlayback", "false"));
            await _manager.LoadPlaylistAsync(_context.Playlists.Single(p => p.IsDefault).PlaylistId);
            await _manager.PlayBackgroundMusicAsync();
        }

        private static bool Logged(LogEventType type, string? details = null)
        {
            using var context = new HotelBGMContext();
            // A new context on each call sees rows saved through the manager's context; a null
            // details argument matches any entry of that type.
            return context.PlaybackLogs.Any(l => l.EventType == type && (details == null || l.Details == details));
        }

        private static float ReaderVolume(PlaybackEngine engine)
        {
            // Reads NAudio's AudioFileReader from the engine's private field; the cast or the
            // Volume read throws if the field is renamed or holds no reader, and the test then
            // fails.
            var reader = (AudioFileReader)typeof(PlaybackEngine)
                .GetField("_audioFileReader", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(engine)!;
            return reader.Volume;
        }

        private bool StatusSaid(string message)
        {
            lock (_status) return _status.Contains(message);
        }

        /// <summary>
        /// BackgroundVolume 50 must reach the first track's reader as a gain of 0.5, with the first
        /// playlist item playing and a BackgroundStart row logged.
        /// </summary>
        [Fact]
        public async Task Start_PlaysTheDefaultPlaylistAtBackgroundVolume()
        {
            var tracks = AddBackgroundTracks(10, 10, 10);
            SetSettings(("BackgroundVolume", "50"));

            await _manager.StartSystemAsync();

            Assert.Equal(SystemMode.BackgroundMusic, _manager.CurrentMode);
            Assert.Equal(tracks[0], _manager.CurrentTrack.TrackId);
            // PlaybackState here is the player's own enum, through the alias at the top, not
            // NAudio's type of the same name.
            Assert.Equal(PlaybackState.Playing, _manager.BackgroundEngine.State);
            Assert.Equal(0.5f, ReaderVolume(_manager.BackgroundEngine));
            Assert.True(Logged(LogEventType.BackgroundStart));
        }

        /// <summary>
        /// With AutoStartPlayback false, starting the system must leave the mode Stopped and play
        /// nothing.
        /// </summary>
        [Fact]
        public async Task Start_WithAutoStartOff_PlaysNothing()
        {
            AddBackgroundTracks(10);
            SetSettings(("AutoStartPlayback", "false"));

            await _manager.StartSystemAsync();

            Assert.Equal(SystemMode.Stopped, _manager.CurrentMode);
            Assert.Equal(PlaybackState.Stopped, _manager.BackgroundEngine.State);
        }

        /// <summary>
        /// Previous from the first track wraps to the last, and Next from the last wraps to the
        /// first; with three tracks the order is 0, 2, 0, 1.
        /// </summary>
        [Fact]
        public async Task NextAndPrevious_MoveAndWrap_AndPausePauses()
        {
            var tracks = AddBackgroundTracks(10, 10, 10);
            await _manager.StartSystemAsync();

            _manager.PreviousTrack();
            Assert.Equal(tracks[2], _manager.CurrentTrack.TrackId);
            _manager.NextTrack();
            Assert.Equal(tracks[0], _manager.CurrentTrack.TrackId);
            _manager.NextTrack();
            Assert.Equal(tracks[1], _manager.CurrentTrack.TrackId);
            Assert.Equal(PlaybackState.Playing, _manager.BackgroundEngine.State);
            // Each replaced output reports its stop late; that must not end the new track.
            await Task.Delay(500);
            Assert.Equal(tracks[1], _manager.CurrentTrack.TrackId);

            _manager.PauseBackgroundMusic();
            Assert.Equal(PlaybackState.Paused, _manager.BackgroundEngine.State);
        }

        /// <summary>
        /// A finished fade leaves the engine paused, and the next track must not inherit the
        /// faded-down level: with no BackgroundVolume set here, it plays at 0.7.
        /// </summary>
        [Fact]
        public async Task FadeOut_LeavesTheNextTrackAtTheSetVolume_AndEndsWhenStopped()
        {
            AddBackgroundTracks(10, 10);
            await PlayBeforeStart();
            var engine = _manager.BackgroundEngine;

            await engine.FadeOutAsync(1);
            Assert.Equal(PlaybackState.Paused, engine.State);
            _manager.NextTrack();
            Assert.Equal(0.7f, ReaderVolume(engine));

            // Stopping must end a five-second fade early: WhenAny returns whichever task finishes
            // first, and the fade has to finish before the three-second delay.
            var fade = engine.FadeOutAsync(5);
            engine.Stop();
            Assert.Same(fade, await Task.WhenAny(fade, Task.Delay(3000)));
        }

        /// <summary>
        /// Three 0.3 s tracks end quickly, so the ids from TrackChanged show what follows an ended
        /// track: RepeatAll wraps to the first, RepeatOne replays it, and NoRepeat stops after the
        /// last with a Playlist finished status.
        /// </summary>
        [Theory]
        [InlineData("RepeatAll", new[] { 0, 1, 2, 0 })]
        [InlineData("RepeatOne", new[] { 0, 0 })]
        [InlineData("NoRepeat", new[] { 0, 1, 2 })]
        public async Task EndedTrack_GoesOnByRepeatMode(string repeatMode, int[] expectedOrder)
        {
            var tracks = AddBackgroundTracks(0.3, 0.3, 0.3);
            SetSettings(("RepeatMode", repeatMode));

            await _manager.StartSystemAsync();

            var expected = expectedOrder.Select(i => tracks[i]).ToList();
            if (repeatMode == "NoRepeat")
                Assert.True(await WaitUntil(() => StatusSaid("Playlist finished")));
            else
                Assert.True(await WaitUntil(() => { lock (_played) return _played.Count >= expected.Count; }));
            // Only as many plays as expected are compared, since the repeating modes keep adding
            // ids after the wait; the first id is the track StartSystemAsync began.
            lock (_played) Assert.Equal(expected, _played.Take(expected.Count));
        }

        /// <summary>
        /// A prayer row for the current minute arrives while music plays. The prayer engine must
        /// start, music must pause rather than stop, and once the one-second audio ends, music
        /// resumes and a BackgroundResume row is logged.
        /// </summary>
        [Fact]
        public async Task Prayer_FadesMusicOut_PlaysItsAudioAtItsVolume_ThenResumesMusic()
        {
            AddBackgroundTracks(60);
            AddPrayer(await QatarTimeAtSecond(0, 45));
            await PlayBeforeStart();

            await _manager.StartSystemAsync();

            Assert.True(await WaitUntil(() => _manager.PrayerEngine.State == PlaybackState.Playing));
            Assert.Equal(SystemMode.Prayer, _manager.CurrentMode);
            Assert.Equal(PlaybackState.Paused, _manager.BackgroundEngine.State);
            Assert.Equal(0.3f, ReaderVolume(_manager.PrayerEngine));
            Assert.True(await WaitUntil(() => Logged(LogEventType.PrayerStart)));

            Assert.True(await WaitUntil(() => Logged(LogEventType.BackgroundResume)));
            Assert.Equal(SystemMode.BackgroundMusic, _manager.CurrentMode);
            Assert.Equal(PlaybackState.Playing, _manager.BackgroundEngine.State);
        }

        /// <summary>
        /// With no music before the prayer, the mode goes to Prayer and then straight to Stopped,
        /// never to BackgroundMusic; the handler is attached before start, so it sees both changes.
        /// </summary>
        [Fact]
        public async Task Prayer_WithNothingPlaying_EndsStopped()
        {
            AddPrayer(await QatarTimeAtSecond(0, 45), audioSeconds: 0.3);
            var modes = new List<SystemMode>();
            _manager.ModeChanged += (s, e) => { lock (modes) modes.Add(e.NewMode); };

            await _manager.StartSystemAsync();

            Assert.True(await WaitUntil(() => Logged(LogEventType.PrayerEnd)));
            lock (modes) Assert.Equal(new[] { SystemMode.Prayer, SystemMode.Stopped }, modes);
        }

        /// <summary>
        /// A prayer two minutes ahead with a two-minute buffer means the buffer has already begun:
        /// at 10:00:20 the row is for 10:02, so music fades to a pause and the manager waits in
        /// WaitingForPrayer.
        /// </summary>
        [Fact]
        public async Task ApproachingPrayer_FadesMusicOutAndWaits()
        {
            AddBackgroundTracks(60);
            SetSettings(("BufferBeforePrayerMinutes", "2"));
            AddPrayer((await QatarTimeAtSecond(0, 45)).AddMinutes(2));
            await PlayBeforeStart();

            await _manager.StartSystemAsync();

            Assert.True(await WaitUntil(() => _manager.CurrentMode == SystemMode.WaitingForPrayer));
            Assert.Equal(PlaybackState.Paused, _manager.BackgroundEngine.State);
            Assert.True(await WaitUntil(() => Logged(LogEventType.BackgroundPause)));
        }

        /// <summary>
        /// Quiet hours run from one hour before now to one hour after. Music must be stopped, Play
        /// must be refused with a status message, and the Fajr row in the next minute must be
        /// skipped with an Info row and no prayer audio.
        /// </summary>
        [Fact]
        public async Task QuietHours_StopMusic_RefusePlay_AndSkipPrayers()
        {
            AddBackgroundTracks(60);
            // The prayer falls in the next minute, once the quiet hours have begun.
            var now = await QatarTimeAtSecond(50, 55);
            AddPrayer(now.AddMinutes(1));
            string Clock(DateTime time) => time.ToString("HH:mm");
            // At 14:20:52 this sets 13:20 to 15:20, using the hour and minute of the Qatar clock.
            SetSettings(("QuietHoursEnabled", "true"), ("QuietHoursStart", Clock(now.AddHours(-1))), ("QuietHoursEnd", Clock(now.AddHours(1))));
            await PlayBeforeStart();

            await _manager.StartSystemAsync();

            Assert.True(await WaitUntil(() => _manager.CurrentMode == SystemMode.QuietHours));
            Assert.Equal(PlaybackState.Stopped, _manager.BackgroundEngine.State);
            // Play is asked for again inside quiet hours and must leave the engine stopped.
            await _manager.PlayBackgroundMusicAsync();
            Assert.Equal(PlaybackState.Stopped, _manager.BackgroundEngine.State);
            Assert.True(StatusSaid("Cannot start playback during Quiet Hours"));
            Assert.True(await WaitUntil(() => Logged(LogEventType.Info, "Skipped Fajr prayer due to Quiet Hours"), 20));
            Assert.Equal(PlaybackState.Stopped, _manager.PrayerEngine.State);
        }

        /// <summary>
        /// AutoCloseTime is set from the local clock, not the Qatar clock the prayer tests use, and
        /// the event must fire only when auto-close is enabled.
        /// </summary>
        [Theory]
        [InlineData("true", true)]
        [InlineData("false", false)]
        public async Task AutoClose_FiresAtTheSetTimeOnlyWhenEnabled(string enabled, bool expected)
        {
            // Waiting for a second below 45 keeps the minute written below current when the
            // scheduler starts.
            await WaitUntil(() => DateTime.Now.Second < 45, 20);
            SetSettings(("AutoCloseEnabled", enabled), ("AutoCloseTime", DateTime.Now.ToString("HH:mm")));
            using var scheduler = new ApplicationSchedulerService();
            var reached = false;
            scheduler.AutoCloseTimeReached += (s, e) => reached = true;

            scheduler.Start();

            // In the disabled case, WaitUntil must return false: the event never came within its
            // limit.
            Assert.Equal(expected, await WaitUntil(() => reached, 2));
        }
    }
}
