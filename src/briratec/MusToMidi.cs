/*
 * Converts a MUS score into a single-track, format-0 Standard MIDI File. A reader parses a 14-byte
 * header in its constructor, then decodes each event byte, its operands and the variable-length
 * delays between events. A writer emits the MIDI header, writes each event after the delay held in
 * QueuedTime, and at the end back-patches the track length, so the output stream must support
 * Position and Seek. ConvertMusToMidi converts events until one has its timestamp bit set, then
 * adds the next delay to the writer's queue. The array-returning overloads write into a
 * MemoryStream, which supports seeking.
 */
using System;
using System.IO;

namespace BriraTec
{
    public static class MusToMidi
    {
        private class MusReader : BinaryReader
        {
            public struct Header
            {
                public UInt32 ID;
                public UInt16 Length;
                public UInt16 Start;
                public UInt16 PrimaryChannels;
                public UInt16 SecondaryChannels;
                public UInt16 InstrumentCount;

                public Boolean IsValid
                {
                    get
                    {
                        return this.ID == 0x1A53554D;
                    }
                }
            }

            private Header head;
            /// <summary>
            /// Last velocity seen on each of the 16 MUS channels, reused when a PressKey event
            /// omits its velocity byte.
            /// </summary>
            private Byte[] Velocities;

            public MusReader(Stream input)
                : base(input)
            {
                Velocities = new Byte[16];
                for (int a = 0; a < 16; a++) Velocities[a] = 127;

                // Read header
                this.head = new Header();
                // The six fields take 4 + 5×2 = 14 bytes, so the later seek by Start − 14 from the
                // current position lands at absolute offset Start, where event data begins; the
                // input stream must be seekable.
                head.ID = ReadUInt32();
                head.Length = ReadUInt16();
                head.Start = ReadUInt16();
                head.PrimaryChannels = ReadUInt16();
                head.SecondaryChannels = ReadUInt16();
                head.InstrumentCount = ReadUInt16();

                // Seek to data
                this.BaseStream.Seek(this.Head.Start - 14, SeekOrigin.Current);
            }

            public Header Head
            {
                get
                {
                    return this.head;
                }
            }

            /// <summary>
            /// Each value already sits in bits 6-4, so masking the raw byte with 0x70 yields the
            /// member directly; types 5 (0x50) and 7 (0x70) have no member and reach the default
            /// cases.
            /// </summary>
            public enum MusEventCode : int
            {
                ReleaseKey = 0x0 << 4,
                PressKey = 0x1 << 4,
                PitchWheel = 0x2 << 4,
                SystemEvent = 0x3 << 4,
                ChangeController = 0x4 << 4,
                ScoreEnd = 0x6 << 4
            }

            public void ReadEventAndChannel(out MusEventCode evt, out Int32 channel, out Byte[] data, out Boolean timestampFollows)
            {
                Byte read = this.ReadByte();
                timestampFollows = (read & 0x80) != 0; //bit 7
                evt = (MusEventCode)(read & 0x70); //bits 6-4
                channel = (read & 0xF); //bits 3-0

                // One operand byte for release, pitch wheel and system events, two for key press
                // and controller change, and none (null) for score end and undefined types.
                switch (evt)
                {
                    case MusEventCode.ReleaseKey:
                    case MusEventCode.PitchWheel:
                    case MusEventCode.SystemEvent:
                        data = new Byte[1];
                        break;
                    case MusEventCode.PressKey:
                    case MusEventCode.ChangeController:
                        data = new Byte[2];
                        break;
                    case MusEventCode.ScoreEnd:
                    default:
                        data = null;
                        break;
                }
                if (data != null)
                {
                    Int32 maxindex = data.Length;
                    // Only the note byte is read first, because the velocity byte is present only
                    // when that byte's top bit is set.
                    if (evt == MusEventCode.PressKey) maxindex = 1;
                    this.Read(data, 0, maxindex);
                    if (evt == MusEventCode.PressKey)
                    {
                        // Example: note byte 0xBC becomes note 0x3C, and the next byte is read as
                        // velocity and remembered for the channel; note byte 0x3C instead reuses
                        // the stored velocity, 127 if the channel has none yet.
                        if ((data[0] & 0x80) != 0)
                        {
                            data[0] &= 0x7F;
                            data[1] = ReadByte();
                            Velocities[channel] = data[1];
                        }
                        else
                        {
                            data[1] = Velocities[channel];
                        }
                    }
                }
            }

            /// <summary>
            /// Swaps 9 and 15 so that MUS channel 15 lands on MIDI channel 9, the General MIDI
            /// percussion channel, while MUS channel 9 moves to 15; all other channels pass through
            /// unchanged.
            /// </summary>
            public static Int32 ConvertMusChannelToMidiChannel(Int32 channel)
            {
                if (channel == 15)
                {
                    return 9;
                }
                else if (channel == 9)
                {
                    return 15;
                }
                else
                {
                    return channel;
                }
            }

            /// <summary>
            /// Reads a big-endian base-128 number in which bit 7 marks that another byte follows,
            /// e.g. bytes 0x81 0x00 give 1×128 + 0 = 128.
            /// </summary>
            public UInt32 ReadTimestamp()
            {
                UInt32 timestamp = 0;

                while (true)
                {
                    Byte data = this.ReadByte();
                    timestamp = timestamp * 128 + (UInt32)(data & 0x7F);

                    if ((data & 0x80) == 0)
                    {
                        return timestamp;
                    }
                }
            }

            public static Int32 ConvertMusControllerToMidiController(Int32 controller)
            {
                // Valid indexes are 0 to 14, and any other index throws IndexOutOfRangeException;
                // e.g. MUS controller 3 maps to MIDI controller 7, and system event 10 maps to
                // 120.
                Int32[] controllerConversion = { 0, 32, 1, 7, 10, 11, 91, 93, 64, 67, 120, 123, 126, 127, 121 };
                return controllerConversion[controller];
            }
        }

        private class MidiWriter : BinaryWriter
        {
            /// <summary>
            /// Status nibbles sit in the high bits, so OR-ing a channel from 0 to 15 forms the full
            /// status byte.
            /// </summary>
            private enum MidiEventCode : byte
            {
                ReleaseKey = 0x8 << 4,
                PressKey = 0x9 << 4,
                AfterTouchKey = 0xA << 4,
                ChangeController = 0xB << 4,
                ChangePatch = 0xC << 4,
                AfterTouchChannel = 0xD << 4,
                PitchWheel = 0xE << 4
            }
            /// <summary>
            /// Ticks accumulated since the last written event; each Write* method emits it as that
            /// event's delta, and WriteTime then resets it to 0.
            /// </summary>
            private UInt32 queuedTime = 0;
            public UInt32 QueuedTime
            {
                get
                {
                    return this.queuedTime;
                }
                set
                {
                    this.queuedTime = value;
                }
            }
            /// <summary>
            /// Stream position of the four-byte MTrk length placeholder that FinishWriting
            /// overwrites.
            /// </summary>
            private Int64 TrackSizeWriteLocation = 0;

            public MidiWriter(Stream output)
                : base(output)
            {
            }

            public void StartWriting()
            {
                Write(new Byte[] { 0x4D, 0x54, 0x68, 0x64, // MThd
                                   0x00, 0x00, 0x00, 0x06, // length
                                   0x00, 0x00, 0x00, 0x01, // Format = 0, ntrks = 1
                                   0x00, 0x46,             // Time format & val : 70 ticks/beat
                                   0x4D, 0x54, 0x72, 0x6B, // MTrk
                                   0x00, 0x00, 0x00, 0x00}); // length
                this.queuedTime = 0;
                // Position − 4 points at the zero length bytes just written.
                this.TrackSizeWriteLocation = BaseStream.Position - 4;
            }

            public void FinishWriting()
            {
                Int64 returnPos = BaseStream.Position;
                BaseStream.Seek(TrackSizeWriteLocation, SeekOrigin.Begin);
                // Counts the bytes after the length field; e.g. a placeholder at 18 and an end
                // position of 122 give 122 − 22 = 100.
                UInt32 trackSize = (UInt32)(returnPos - (TrackSizeWriteLocation + 4));

                // Write the track size, in big endian
                for (Int32 l = 0; l < 4; l++)
                {
                    // Emits the most significant byte first, shifting left each round, so 100 is
                    // written as 00 00 00 64.
                    Write((Byte)((trackSize & 0xFF000000) >> 3 * 8));
                    trackSize <<= 8;
                }

                BaseStream.Seek(returnPos, SeekOrigin.Begin);
            }

            public void WriteTime(UInt32 time)
            {
                // Convert time to time format.
                UInt32 timeFormat = time & 0x7F;

                // Shifts each higher 7-bit group in at the bottom with bit 7 set, so the low byte
                // ends up holding the most significant group; e.g. 200 gives 0x48, then 0x4881.
                while ((time = (time >> 7)) != 0)
                {
                    timeFormat <<= 8;
                    timeFormat |= (time & 0x7F) | 0x80;
                }

                // Writes low byte first and stops after the first byte without bit 7, so 0x4881
                // comes out as 0x81 0x48, the MIDI variable-length form of 200.
                for (; ; )
                {
                    Write((Byte)(timeFormat & 0xFF));

                    if ((timeFormat & 0x80) != 0)
                    {
                        timeFormat >>= 8;
                    }
                    else
                    {
                        // Clearing the queue here makes the next event's delay count from this
                        // event.
                        this.queuedTime = 0;
                        break;
                    }
                }
            }

            public void WriteEndTrack()
            {
                this.WriteTime(this.queuedTime);
                // The final delta carries any delay left before score end, then the end-of-track
                // meta event follows.
                this.Write(new Byte[] { 0xFF, 0x2F, 0x00 });
            }

            public void WritePressKey(Int32 channel, Int32 key, Int32 velocity)
            {
                this.WriteTime(this.queuedTime);
                // The channel is not masked, so it must be 0 to 15 or it will corrupt the status
                // nibble.
                this.Write((Byte)((Byte)MidiEventCode.PressKey | channel));
                this.Write((Byte)(key & 0x7F));
                this.Write((Byte)(velocity & 0x7F));
            }

            public void WriteReleaseKey(Int32 channel, Int32 key)
            {
                this.WriteTime(this.queuedTime);
                this.Write((Byte)((Byte)MidiEventCode.ReleaseKey | channel));
                this.Write((Byte)(key & 0x7F));
                this.Write((Byte)(0));
            }

            public void WritePitchWheel(Int32 channel, Int32 wheel)
            {
                this.WriteTime(this.queuedTime);
                this.Write((Byte)((Byte)MidiEventCode.PitchWheel | channel));
                this.Write((Byte)(wheel & 0x7F));
                // Splits the 14-bit bend into low and high 7-bit bytes; e.g. 8192 is written as
                // 0x00 0x40, the centre position.
                this.Write((Byte)((wheel >> 7) & 0x7F));
            }

            public void WritePatchChange(Int32 channel, Int32 patch)
            {
                this.WriteTime(this.queuedTime);
                this.Write((Byte)((Byte)MidiEventCode.ChangePatch | channel));
                this.Write((Byte)(patch & 0x7F));
            }

            public void WriteChangeController(Int32 channel, Int32 control, Int32 value)
            {
                this.WriteTime(this.queuedTime);
                this.Write((Byte)((Byte)MidiEventCode.ChangeController | channel));
                this.Write((Byte)(control & 0x7F));
                // Values above 127 are clamped to 127 instead of being wrapped by the mask.
                value = System.Math.Min(value, 127);
                this.Write((Byte)(value & 0x7F));
            }

            public void WriteChangeController(Int32 channel, Int32 control)
            {
                // System events carry no value, so their controller message is sent with 0.
                this.WriteChangeController(channel, control, 0);
            }
        }

        public static void ConvertMusToMidi(Stream input, Stream output)
        {
            MidiWriter midi = new MidiWriter(output);

            // The header must be written before any event, because it sets the length location
            // that FinishWriting patches.
            midi.StartWriting();

            MusReader mus = new MusReader(input);
            Boolean endofscore = false;
            while (!endofscore)
            {
                // Converts every event that shares the current delay, leaving after the first
                // event whose timestamp bit is set.
                while (!endofscore)
                {
                    MusReader.MusEventCode evt;
                    Int32 channel;
                    Byte[] data;
                    Boolean timestampFollows;
                    mus.ReadEventAndChannel(out evt, out channel, out data, out timestampFollows);
                    channel = MusReader.ConvertMusChannelToMidiChannel(channel);

                    switch (evt)
                    {
                        case MusReader.MusEventCode.ReleaseKey:
                            midi.WriteReleaseKey(channel, data[0]);
                            break;

                        case MusReader.MusEventCode.PressKey:
                            midi.WritePressKey(channel, data[0], data[1]);
                            break;

                        case MusReader.MusEventCode.PitchWheel:
                            // MUS bends 0 to 255 become 0 to 16320 in MIDI's 14-bit range, so 128
                            // gives 8192, the centre.
                            midi.WritePitchWheel(channel, data[0] * 64);
                            break;

                        case MusReader.MusEventCode.SystemEvent:
                            midi.WriteChangeController(channel, MusReader.ConvertMusControllerToMidiController(data[0]));
                            break;

                        case MusReader.MusEventCode.ChangeController:
                            // MUS controller 0 is an instrument change, so it becomes a MIDI
                            // program change with the operand as patch.
                            if (data[0] == 0)
                            {
                                midi.WritePatchChange(channel, data[1]);
                            }
                            else
                            {
                                midi.WriteChangeController(channel, MusReader.ConvertMusControllerToMidiController(data[0]), data[1]);
                            }
                            break;

                        case MusReader.MusEventCode.ScoreEnd:
                            endofscore = true;
                            break;

                        default:
                            // Undefined types 5 and 7 end here, before their null operand array is
                            // used.
                            throw new Exception("Invalid MUS event code.");
                    }

                    if (timestampFollows)
                    {
                        break;
                    }
                }
                if (!endofscore)
                {
                    // Adds the delay read after the event to the queue; the next written event
                    // emits it and clears it.
                    midi.QueuedTime += mus.ReadTimestamp();
                }
            }
            // The end-of-track event must come before FinishWriting, because the length is
            // measured from the current stream position.
            midi.WriteEndTrack();
            midi.FinishWriting();
        }

        public static Byte[] ConvertMusToMidi(Stream input)
        {
            // A MemoryStream supports the seeking FinishWriting needs.
            using (MemoryStream mem = new MemoryStream())
            {
                ConvertMusToMidi(input, mem);
                // ToArray returns the whole buffer regardless of the stream's position.
                return mem.ToArray();
            }
        }

        public static Byte[] ConvertMusToMidi(Byte[] input)
        {
            return ConvertMusToMidi(new MemoryStream(input));
        }
    }
}
