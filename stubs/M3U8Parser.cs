// Stand-in for the M3U8Parser package, which NuGet does not serve here: it parses the text of a
// master playlist (its streams) and of a media playlist (its segments), and nothing more.
using M3U8Parser.ExtXType;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace M3U8Parser
{
    public class MasterPlaylist
    {
        public List<StreamInf> Streams { get; } = new List<StreamInf>();

        /// <summary>
        /// Each #EXT-X-STREAM-INF line and the URI on the line after it make one stream.
        /// </summary>
        public static MasterPlaylist LoadFromText(string text)
        {
            var playlist = new MasterPlaylist();
            StreamInf stream = null;
            foreach (var line in Lines(text))
            {
                if (line.StartsWith("#EXT-X-STREAM-INF:"))
                {
                    stream = new StreamInf();
                    var resolution = Regex.Match(line, @"RESOLUTION=(\d+)x(\d+)");
                    if (resolution.Success)
                    {
                        stream.Resolution = new Resolution { Width = int.Parse(resolution.Groups[1].Value), Height = int.Parse(resolution.Groups[2].Value) };
                    }
                }
                else if (stream != null && !line.StartsWith("#"))
                {
                    stream.Uri = line;
                    playlist.Streams.Add(stream);
                    stream = null;
                }
            }
            return playlist;
        }

        internal static IEnumerable<string> Lines(string text)
        {
            foreach (var line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.Trim().Length > 0)
                {
                    yield return line.Trim();
                }
            }
        }
    }

    public class MediaPlaylist
    {
        public List<MediaSegment> MediaSegments { get; } = new List<MediaSegment>();

        /// <summary>
        /// Every URI line is a segment; a new MediaSegment begins after each #EXT-X-DISCONTINUITY.
        /// </summary>
        public static MediaPlaylist LoadFromText(string text)
        {
            var playlist = new MediaPlaylist();
            var current = new MediaSegment();
            playlist.MediaSegments.Add(current);
            foreach (var line in MasterPlaylist.Lines(text))
            {
                if (line == "#EXT-X-DISCONTINUITY")
                {
                    current = new MediaSegment();
                    playlist.MediaSegments.Add(current);
                }
                else if (!line.StartsWith("#"))
                {
                    current.Segments.Add(new Segment { Uri = line });
                }
            }
            return playlist;
        }
    }

    public class MediaSegment
    {
        public List<Segment> Segments { get; } = new List<Segment>();
    }

    public class Segment
    {
        public string Uri { get; set; }
    }
}

namespace M3U8Parser.ExtXType
{
    public class StreamInf
    {
        public string Uri { get; set; }
        public Resolution Resolution { get; set; }
    }

    public class Resolution
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
