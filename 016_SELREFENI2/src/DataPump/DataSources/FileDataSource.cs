/*
 * Supplies blocks from files queued through DataPumpApp, one file at a time. When no stream is
 * open, ReadData blocks in WaitForFile for the next name. In file-player mode the name itself, as
 * UTF-16 bytes, is the only block for that file. Otherwise the file is read in BlockSize pieces,
 * and a check of its first 188-byte packet decides whether two null packets with the flow-control
 * PIDs go in front. ResetFile closes the stream and clears Filename; DataPumpTask.Flush also calls
 * it to abandon a file.
 */
using System;
using System.IO;

using SELREFEN.I2.Common;
using SELREFEN.I2.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.DataPump.DataSources
{
	public class FileDataSource : IDataSource
	{
		public string Filename { get; private set; }
		public ulong Id { get; private set; }
		public const int DefaultBlockSize = 32768;
		private const int TransportStreamPacketSize = 188;

		private const byte TransportStreamFileSignature1 = 0x47;
		private const byte TransportStreamFileSignature2 = 0x10;
		private const ushort PreparedMarker = 0x8000;
		private const int EndingNullPackets = 0;
		private const ushort PaddingPacketPid = 0x1fff;
		private int blockSize;
		private byte[] chunk;
		private Stream fs;
		private int paddingPacketsNeeded;
		private static readonly ushort[] FlowControlProgramIds = { 0x1E1, 0x1E2 };

		private bool copySentBytesToFile = false;
		private Stream debuggingFile = null;

		/// <summary>
		/// A value of 0 reads as DefaultBlockSize (32768). Setting a new size drops chunk, so the
		/// next read allocates a buffer of that size. The buffer must hold two packets (376 bytes)
		/// for the flow-control prefix; a smaller one makes that write throw, and the catch drops
		/// the file.
		/// </summary>
		public int BlockSize
		{
			get
			{
				if (blockSize == 0)
				{
					blockSize = DefaultBlockSize;
				}

				return blockSize;
			}
			set
			{
				if (value != blockSize)
				{
					if (value < 1)
					{
						throw new ArgumentException("The BlockSize cannot be less than 1.");
					}

					blockSize = value;
					chunk = null;
				}
			}
		}

		public Data ReadData()
		{
			byte[] bytes = null;
			ulong id = 0;

			try
			{
				// At the end of a file bytes stays null, so the loop waits for the next queued
				// file instead of returning. It exits with null only when WaitForFile yields no
				// name, which happens on stop.
				while (bytes == null)
				{
					WaitForFile();
					if (string.IsNullOrEmpty(Filename))
					{
						break;
					}

					if (I2.Common.SafeBoard.UseFilePlayer)
					{
						bytes = System.Text.Encoding.Unicode.GetBytes(Filename);
						id = Id;
						ResetFile();
					}
					else
					{
						var buffer = chunk ?? (chunk = new byte[BlockSize]);
						var max = buffer.Length;
						var offset = 0;

						if (fs == null)
						{
							fs = File.OpenRead(Filename);

							// Verify this is a valid transport stream file
							offset += fs.Read(buffer, 0, TransportStreamPacketSize);
							Log.Debug ("read file chunk, max size = {0}, offset = {1}, actual bytes = {2}", TransportStreamPacketSize, 0, offset);

							// Trace: the first 188 bytes are read. If they need flow control, they
							// are overwritten by two packets, offset becomes 376 and the stream
							// seeks back to 0, so the whole file follows the two packets. If not,
							// the 188 bytes stay in front and reading goes on from byte 188. An
							// empty file is dropped and the next one awaited.
							if (offset > 0)
							{
								var flowControlAdded = FileNeedsFlowControl(Filename, buffer, 0, offset);

								if (flowControlAdded)
								{
									// Create two null packets
									var packetOffset = 0;
									foreach(var pid in FlowControlProgramIds)
									{
										BuildNullTransportPackets(buffer, packetOffset, 1, (ushort)(pid|PreparedMarker));
										packetOffset += TransportStreamPacketSize;
									}
									offset = packetOffset;
									paddingPacketsNeeded = 0;

									fs.Seek(0, SeekOrigin.Begin);
								}
								else
								{
									paddingPacketsNeeded = 0;
								}
							}
							else
							{
								Log.Debug("Prematurely done processing file {0}", Filename);
								ResetFile();
								continue;
							}
						}

						// A block holds whatever Read returned after the prefix, so it may be
						// shorter than BlockSize; a total of 0 ends the file.
						offset += fs.Read(buffer, offset, max - offset);
						Log.Debug("read file chunk, max size = {0}, offset = {1}, actual bytes = {2}", max-offset, offset, offset);

						if (offset > 0)
						{
							bytes = new byte[offset];
							Array.Copy(buffer, bytes, offset);
						}
						else if (paddingPacketsNeeded > 0)
						{
							// Add ending NULL packets
							bytes = new byte[paddingPacketsNeeded * TransportStreamPacketSize];
							BuildNullTransportPackets(bytes, 0, paddingPacketsNeeded, PaddingPacketPid);
							// Make sure we don't do it again...
							paddingPacketsNeeded = 0;
						}
						else
						{
							Log.Debug("Done processing file {0}", Filename);

							ResetFile();
						}

						if (copySentBytesToFile && bytes != null)
						{
							try
							{
								if (debuggingFile == null)
								{
									var destName = @"C:\TEMP\" + Path.GetFileNameWithoutExtension(Filename) + "_P1" + Path.GetExtension(Filename);
									debuggingFile = File.Create(destName);
									Log.Debug("Dumping to {0}", destName);
								}

								if (debuggingFile != null)
								{
									debuggingFile.Write(bytes, 0, bytes.Length);
								}

							}
							catch (Exception ex)
							{
								Log.Debug("Error writing to debugging file: ", ex.Message);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				// Any exception drops the current file, and ReadData returns null.
				bytes = null;
				Log.Error("Error processing file {0}: {1}", Filename, e.Message);
				ResetFile();
			}

			if (bytes != null)
			{
				return new Data(id, bytes);
			}
			return null;
		}

		public void Setup()
		{
		}

		public void Teardown()
		{
			ResetFile();
		}

		/// <summary>
		/// Waits only when no stream is open, so a call while a file is being read returns at once.
		/// Names containing '|' skip the full-path log and the .temp step. For other names, an
		/// existing name+".temp" replaces the file of that name before reading starts.
		/// </summary>
		private void WaitForFile()
		{
			if (fs == null)
			{
				Log.Info("waiting for source file");
				var fileInfo = DataPumpApp.WaitForFile();
				Filename = fileInfo.FileName;
				Id = fileInfo.Id;
				if (string.IsNullOrEmpty(Filename))
				{
					return;
				}

				Log.Info("processing source file: {0}", Filename);

				var isHttpFile = Filename.Contains("|");
				if (!isHttpFile)
				{
					Log.Debug("full path is \"{0}\"", Path.GetFullPath(Filename));

					// We could be datapumping a file that is being actively downloaded, so we renamed it to *.TEMP.
					var renamedFilename = Filename + ".temp";
					if (File.Exists(renamedFilename))
					{
						Log.Debug("Moving temp file {0} to destination {1}", renamedFilename, Filename);
						File.Delete(Filename);
						File.Move(renamedFilename, Filename);
					}
				}
			}
		}

		public void ResetFile()
		{
			if (fs != null)
			{
				fs.Close();
				fs.Dispose();
			}

			fs = null;
			Filename = string.Empty;

			if (debuggingFile != null)
			{
				debuggingFile.Close();
				debuggingFile.Dispose();
				debuggingFile = null;
			}
		}

		/// <summary>
		/// Needs at least one whole packet starting with 0x47. A first PID with the 0x8000 bit set
		/// means the prefix was already added, so returning false keeps it from being added twice.
		/// </summary>
		private static bool FileNeedsFlowControl(string filename, byte[] buffer, int offset, int length)
		{
			// Make sure it's a transport stream file
			if (length < TransportStreamPacketSize || buffer[offset]!=TransportStreamFileSignature1)
			{
				Log.Warning("File " + filename + " is not a transport stream");
				return false;
			}

			// Check to see if we've been here before...
			var pktPid = GetTransportPacketPid(buffer, offset);
			if((pktPid & PreparedMarker) != 0)
			{
				Log.Info("File {0} already has flow-control packets", filename);
				return false;
			}

			// Yup, we have to add flow-control packets to this file...
			Log.Info("File {0} needs flow-control packets", filename);
			return true;
		}

		/// <summary>
		/// Writes count packets of 188 bytes from packetOffset: 0x47, the PID high and low bytes,
		/// 0x10, then 184 bytes of 0xFF. For pid 0x81E1 the header is 47 81 E1 10. The array must
		/// have count * 188 bytes from packetOffset.
		/// </summary>
		private static void BuildNullTransportPackets(byte[] packet, int packetOffset, int count, ushort pid)
		{
			while (count-- > 0)
			{
				// Transport Stream signature
				packet[packetOffset++] = TransportStreamFileSignature1;

				// PID and marker bit
				packet[packetOffset++] = (byte) (pid >> 8);
				packet[packetOffset++] = (byte) (pid & 0xff);

				// Continuity and adaptation stream info
				packet[packetOffset++] = 0x10;

				for (var i = 4; i < TransportStreamPacketSize; i++)
				{
					packet[packetOffset++] = 0xff;
				}
			}
		}

		/// <summary>
		/// Reads bytes 1 and 2 as a big-endian value with no masking, so the top bits of byte 1
		/// stay in the result; bytes 81 E1 give 0x81E1.
		/// </summary>
		private static ushort GetTransportPacketPid(byte[] packet, int packetOffset)
		{
			// Assumes a valid, cleared Transport Stream packet
			ushort hi = packet[packetOffset + 1];
			ushort lo = packet[packetOffset + 2];
			return (ushort) ((hi << 8) | lo);
		}
	}
}
