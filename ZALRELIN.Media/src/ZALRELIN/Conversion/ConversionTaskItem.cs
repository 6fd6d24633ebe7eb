/*
 * Runs one media conversion as an AsyncTask. OnWork calls DoConvert, which checks the encode
 * parameters, builds a remote COM converter in InitConverter, checks free disk space, and then
 * blocks in StartConverter until the converter finishes. The converter reports back through the
 * nested ConvertProgressAgent: it forwards percentages to OnProgress and signals the end through
 * OnConvertCompleted. Cancel uses the same convertDoneEvent to wake the waiting thread. IsSuccess
 * is the shared result flag: DoConvert sets it true, and Failed, CheckDiskSpace and the completion
 * callback may clear it. Output is deleted on failure or cancel, and a successful completion runs
 * CleanUp.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Syromex.Multimedia.Converter;
using ZALRELIN.Device;
using System.IO;
using Syromex.Multimedia;
using System.Drawing;
using ZALRELIN.Common;
using System.Runtime.Remoting;
using System.Threading;
using Syromex.COM;
using Syromex.Multimedia.MetaTags;

namespace ZALRELIN.Conversion {
	public class ConversionTaskItem : AsyncTask {
		private ICollection<IFileProvider> sources;
		private IConvertSettings convertSettings;
		private IRemoteMediaConverter converter;
		private IFileConsumer storage;

		private string outputFileName;
		/// <summary>
		/// Created for each StartConverter run, then closed and set to null after the wait. Cancel
		/// and OnConvertCompleted read it from other threads, so they copy it to a local and ignore
		/// ObjectDisposedException.
		/// </summary>
		private AutoResetEvent convertDoneEvent;
		/// <summary>
		/// Shared by every instance. Only the storage-based constructor registers the new task
		/// here.
		/// </summary>
		private static IAsyncTaskScheduler scheduler = new SingleAsyncTaskScheduler();

 
		/// <summary>
		/// Set when OnWork begins; CalcRemainingTime measures elapsed time from it.
		/// </summary>
		private DateTime startTime;
		private bool convertOk;
		private ConversionTaskErrorReason errorReason;

		//  convert with user settings
		public ConversionTaskItem(ICollection<IFileProvider> sources, IFileConsumer storage, IConvertSettings convertSettings) {
			this.sources = sources;
			this.storage = storage;
			this.convertSettings = convertSettings;
			outputFileName = storage.GetFileName();
			scheduler.Add(this);
		}
		//  convert one file & default settings
		public ConversionTaskItem(string inputFile, IConvertSettings convertSettings) {
			sources = new IFileProvider[] { new FileProvider(inputFile) };
			this.convertSettings = convertSettings;
			IEncodeParams eps = convertSettings.EncodeParams;

			if(!convertSettings.Merge) {
				outputFileName = GenerateOutputFileName(convertSettings.OutputLocation, Path.GetFileName(inputFile), eps.FormatExt);
			} else {
				throw new ArgumentException("argument 'inputFiles' error.");
			}
		}

		//  convert one file& user settings
		public ConversionTaskItem(IFileProvider source, string outFileName, IConvertSettings convertSettings) {
			sources = new IFileProvider[] { source };
			this.convertSettings = convertSettings;
			IEncodeParams eps = convertSettings.EncodeParams;
			if (!convertSettings.Merge) {
				if (!string.IsNullOrEmpty(outFileName)) {
					outputFileName = GenerateOutputFileName(convertSettings.OutputLocation, Path.GetFileName(outFileName), eps.FormatExt);
				} else {
					outputFileName = GenerateOutputFileName(convertSettings.OutputLocation, source.GetFileName(), eps.FormatExt);
				}
				storage = new FileConsumer(outputFileName);
			} else {
				throw new ArgumentException("argument 'inputFiles' error.");
			}
		}

		//  convert one file & user settings
		public ConversionTaskItem(IFileProvider source, IFileConsumer outputStorage, IConvertSettings convertSettings) {
			sources = new IFileProvider[] { source };
			this.convertSettings = convertSettings;
			if (!convertSettings.Merge) {
				outputFileName = outputStorage.GetFileName();
				storage = outputStorage;
			} else {
				throw new ArgumentException("argument 'inputFiles' error.");
			}
		}

		/// <summary>
		/// The COM converter is released only on an explicit Dispose, not from a finalizer path.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing) {
				DisposeConverter();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Returns true when the file's metadata tag carries a purchase date other than the default
		/// DateTime. An empty source, a missing tag or any exception while reading (which is
		/// logged) gives false.
		/// </summary>
		public static bool CheckIsProtectedMedia(IFileProvider fileSource) {
			if (fileSource.Length > 0) {
				try {
                    FileAbstractionProvider fap = new FileAbstractionProvider(fileSource);
					AbstractMetaFile fileMeta = AbstractMetaFile.Create(fap);
					MetaTag metatag = fileMeta.GetTag(fileMeta.TagTypes);
					if (metatag != null) {
                        if (metatag.PurchaseDate != new DateTime()) {
                            return true;
                        }
					}
				} catch (Exception ex) {
					Loger.WriteLine("Check Protected Error:", ex);
				}
			}
			return false;
		}

		public override void Cancel() {
			base.Cancel();
			// Waking the waiter in StartConverter, once the task counts as cancelled, lets it
			// leave the wait loop right away instead of waiting out the 10 s poll. An event that the
			// waiter closed meanwhile has no one left to wake.
			AutoResetEvent done = convertDoneEvent;
			if(done != null) {
				try {
					done.Set();
				} catch(ObjectDisposedException) {
				}
			}
		}

		/// <summary>
		/// The field is cleared before release, so Pause, Resume and later calls see no converter
		/// even if disposal throws. Errors are logged, not rethrown.
		/// </summary>
		void DisposeConverter() {
			if(converter != null) {
				IRemoteMediaConverter it = converter;
				converter = null;
				try {
					COMHelper.DisposeComObject(it);
				} catch(Exception ex) {
					Loger.Write(ex);
				}
			}
		}

		/// <summary>
		/// Example: dir "D:\out", fileName "clip.avi" and ext "mp4" give "D:\out\clip.mp4". An ext
		/// that already starts with a dot is appended as is, and an empty ext leaves the name with
		/// no extension.
		/// </summary>
		private string GenerateOutputFileName(string dir, string fileName, string fileExt) {
			string file = Path.GetFileNameWithoutExtension(fileName);
			if (!string.IsNullOrEmpty(fileExt) && fileExt[0] != '.') {
				file += '.' + fileExt;
			} else {
				file += fileExt;
			}
			return Path.Combine(dir, file);
		}

		/// <summary>
		/// The check is all or nothing. A container code is needed, plus at least one encoder, and
		/// each enabled stream needs its own nonzero rates. For example, an audio-only setup with
		/// VideoEncoder 0 passes without any frame rate.
		/// </summary>
		private bool CheckEncoderParams(IEncodeParams source) {
			if(source.FileFourCC == 0)
				return false;
			if(source.VideoEncoder == 0 &&
				source.AudioEncoder == 0) {
				return false;
			}
			if(source.VideoEncoder != 0) {
				if(source.FrameRate == 0 ||
					source.VideoBitrate == 0) {
					return false;
				}
			}
			if(source.AudioEncoder != 0) {
				if(source.SampleRate == 0 ||
					source.AudioBitrate == 0 ||
					source.Channel == 0) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Width and height maxima are taken separately across sources, so inputs of 1920x800 and
		/// 1280x1080 give 1920x1080. The result is Size.Empty when no source has video info.
		/// </summary>
		private Size GetSourceVideoResolution(IRemoteMediaConverter converter) {
			Size maxSize = Size.Empty;
			if (converter != null) {
				for (int i = 0; i < converter.Sources.Count; i++) {
					IMediaVideoInfo videoInfo = converter.Sources[i].VideoInfo;
					if (videoInfo != null) {
						if (videoInfo.Width > maxSize.Width) {
							maxSize.Width = videoInfo.Width;
						}
						if (videoInfo.Height > maxSize.Height) {
							maxSize.Height = videoInfo.Height;
						}
					}
				}
			}
			return maxSize;
		}

		/// <summary>
		/// Reads the source resolution from this.converter, so the converter's sources must already
		/// be added; InitConverter calls this method last for that reason.
		/// </summary>
		private void InitEncodeParams(IMediaEncodeParams encodeParams, IEncodeParams source) {
			encodeParams.FileFourCC = source.FileFourCC;
			encodeParams.UseTwoPass = false;
			encodeParams.DisableVideo = (source.VideoEncoder == 0);
			if(source.VideoEncoder != 0) {
				IVideoEncodeParams param = encodeParams.VideoEncodeParams;
				param.FourCC = source.VideoEncoder;
				param.FrameRate = source.FrameRate;
				param.Compression = MediaUtils.CompressionYV12;
				param.BitsDepth = 12;
				param.Bitrate = source.VideoBitrate;
				Size currentSize = GetSourceVideoResolution(this.converter);
				// The original size is kept when asked for and known. A requested size is used
				// only if it does not exceed the source in both dimensions. Example: a 1280x720
				// source with 1920x1080 requested ends up at 1280x720.
				if (source.KeepOriginalResolution && currentSize.Width > 0 && currentSize.Height > 0) {
					param.Width = currentSize.Width;
					param.Height = currentSize.Height;
				} else if (source.VideoWidth > 0 && source.VideoHeight > 0 && currentSize.Width >= source.VideoWidth && currentSize.Height >= source.VideoHeight) {
					param.Width = source.VideoWidth;
					param.Height = source.VideoHeight;
				}else {
					param.Width = currentSize.Width;
					param.Height = currentSize.Height;
				}
				param.InterpolationMode = source.Interpolation;
				param.ZoomMode = source.ResizeStyle;
				param.Norm = source.TVNorm;
				param.MpegFormat = source.MPEGFormat;
				param.UseVBR = source.VideoVBR;
				param.MaxBitrate = source.VideoBitrate * 2;
				param.Aspect = AspectRatio.Auto;
				param.FieldEnc = false;
			}
			encodeParams.DisableAudio = (source.AudioEncoder == 0);
			// Audio parameters are written even when DisableAudio is true, with whatever zero
			// values the settings hold.
			IAudioEncodeParams aep = encodeParams.AudioEncodeParams;
			aep.FourCC = source.AudioEncoder;
			aep.SampleRate = source.SampleRate;
			aep.Bitrate = source.AudioBitrate;
			aep.Channels = source.Channel;
			aep.UseVBR = source.AudioVBR;
			aep.MaxBitrate = aep.Bitrate * 2;
			aep.BitsPerSample = 16;
		}

		/// <summary>
		/// With a storage, output is routed through FileDirectoryConsumer. Without one, the output
		/// file's directory is created first so the converter can write to it.
		/// </summary>
		private void InitConverter() {
			converter = RemoteMediaConverterHelper.CreateInstance();

			converter.Progress = new ConvertProgressAgent(this); 
			if(storage != null) {
				converter.OutputFile = outputFileName;
				converter.OutputStorage = new FileDirectoryConsumer(storage);
			}else{
				FileInfo fi = new FileInfo(outputFileName);
				if(!fi.Directory.Exists)
					fi.Directory.Create();
				converter.OutputFile = outputFileName;
			}
			// When merging, each source starts where the earlier ones end. For example, sources of
			// 30 s and 45 s start at 0 and 30, and a third would start at 75. A single source
			// stays at offset 0.
			double fileStartOffsetTime = 0;
			if(sources != null) {
				foreach(IFileProvider source in sources) {
					IConvertSource convertSource;
					IFileInfo fileInfo = source as IFileInfo;
					string name = string.Empty;
					string filesourceName;
					// Sources with a real file on disk are opened by path. Otherwise the source's
					// content is handed over, under its name when it is an IFileInfo.
					if (fileInfo!=null && !String.IsNullOrEmpty(( filesourceName = fileInfo.FullName)) && File.Exists(filesourceName)) {
						convertSource = converter.Sources.Add(filesourceName, DEC_MODEL.DEC_AUTO, fileStartOffsetTime);
					} else {
						if (fileInfo!=null) name = fileInfo.Name;
						convertSource = converter.Sources.Add(name, source, DEC_MODEL.DEC_AUTO, fileStartOffsetTime);
					}
					if(sources.Count > 1)
						fileStartOffsetTime += convertSource.TimeLength;
				}
			}
			// A clip is set only for a positive length. A fade length of 0 is still written, while
			// a negative one leaves the converter's own fade value in place.
			if(convertSettings.ClipLength > 0) {
				converter.ClipTime = new EncodeClipTime(convertSettings.ClipStartTime, convertSettings.ClipLength);
			}
			if(convertSettings.FadeInLength >= 0) {
				converter.FadeParams.FadeInLength = convertSettings.FadeInLength;
			}
			if(convertSettings.FadeOutLength >= 0) {
				converter.FadeParams.FadeOutLength = convertSettings.FadeOutLength;
			}
			InitEncodeParams(converter.EncodeParams, convertSettings.EncodeParams);
		}

		/// <summary>
		/// Returns false when the converter lacks IComObjectAlive, when IsAlive returns anything
		/// but S_OK, or when a RemotingException occurs. Other exceptions reach DoConvert's catch.
		/// </summary>
		private bool CheckConverterAlive() {
			bool converterAlive = false;
			try {
				//  try communicating with COM object
				IComObjectAlive aliveCheck = converter as IComObjectAlive;
				if(aliveCheck != null) {
					converterAlive = (aliveCheck.IsAlive() == COMHelper.S_OK);
				}
			} catch(RemotingException ex) {
				Loger.Write(ex);
			}
			return converterAlive;
		}

		/// <summary>
		/// Marks the task failed when free space on the output drive is below the converter's
		/// estimate or below 1 MiB (1,048,576 bytes). Any exception, such as a path without a
		/// usable root, is swallowed and leaves IsSuccess unchanged.
		/// </summary>
		private void CheckDiskSpace() {
			if (converter != null) {
				try {
					DriveInfo drive = new DriveInfo(Path.GetPathRoot(outputFileName));
					if (drive.AvailableFreeSpace < converter.EncodeParams.EstimateDiskSpace) {
						this.errorReason = ConversionTaskErrorReason.NoEnoughSpace;
						this.Failed();
					} else if (drive.AvailableFreeSpace < 1024 * 1024) {
						this.errorReason = ConversionTaskErrorReason.NoEnoughSpace;
						this.Failed();
					}
				} catch (Exception) { }
			}
		}

		/// <summary>
		/// Returns IsSuccess as left by the completion callback, by a failed liveness check or by a
		/// failed Start.
		/// </summary>
		private bool StartConverter() {
			convertDoneEvent = new AutoResetEvent(false);
			int hr = converter.Start();
			if(hr == COMHelper.S_OK) {
				//  wait until converting completed,
				//  poll every 10 seconds, in case COM error.
				while(convertDoneEvent != null) {
					// A timeout is not a failure by itself. Only a dead converter ends the wait as
					// failed, while a Cancel or a completion callback sets the event and breaks
					// the loop.
					bool signalled = convertDoneEvent.WaitOne(10 * 1000, false);
					if(!signalled) {
						//  check whether converting is cancelled or converter is alive
						bool converterAlive = CheckConverterAlive();
						if(!converterAlive) {
							Failed();
							convertDoneEvent.Set();
							break;
						}
					} else {
						break;
					}
				}
			} else {
				//  converter start error
				Failed();
			}
			// Closing and clearing the event means a late callback or Cancel finds null or a
			// disposed handle and wakes no one.
			AutoResetEvent evt = convertDoneEvent;
			if(evt != null) {
				evt.Close();
				convertDoneEvent = null;
			}
			// After a cancel, the progress sink is detached and the converter is stopped but kept.
			// It is released by Dispose or by the next DoConvert.
			if(IsCancelled) {
				converter.Progress = null;
				converter.Stop();
			} else {
				DisposeConverter();

				if (this.IsSuccess) {
					CheckDiskSpace();
				}
			}
			return this.IsSuccess;
		}

		/// <summary>
		/// The steps must run in this order: parameter check, converter setup, space check, then
		/// start. Any failure before Start keeps the converter from running, and succ stays false.
		/// </summary>
		private bool DoConvert() {
			bool succ = false;
			convertOk = false;
			//  check variables
			OnStepChanging("CheckEncoderParams", 0);
			if(CheckEncoderParams(convertSettings.EncodeParams)) {
				try {
					//  initialize Converter
					OnStepChanging("InitConverter", 0);
					// Releases any converter left from an earlier run, such as one stopped by a
					// cancel, before a new one is created.
					DisposeConverter();
					InitConverter();
					OnStepChanging("CheckDiskSpace", 0);
					// The task counts as good until the check marks it failed for want of space;
					// then the converter is not started.
					this.IsSuccess = true;
					CheckDiskSpace();
					OnStepChanging("StartConverter", 0);
					succ = this.IsSuccess && StartConverter();
					convertOk = succ;
					// A failed or cancelled run leaves no partial output; errors while deleting it
					// are ignored.
					if(!succ || IsCancelled) {
						try {
							if(!string.IsNullOrEmpty(outputFileName))
								FileUtils.SafeDeleteFile(outputFileName, 3);
						} catch {
						}
					}
				} catch(Exception ex) {
					Failed();
					Trace.TraceError(string.Format("Convert to {0} error:", outputFileName) + ex.Message);
					Trace.Write(ex.StackTrace);
				}
			}else{
				Failed();
			}
			return succ;
		}

		protected override bool OnWork(object workUserState) {
			startTime = DateTime.Now;
			return DoConvert();
		}

		/// <summary>
		/// Extrapolates from the average rate so far. Example: 25 % after 60 s gives 25/60 % per
		/// second, so the remaining 75 % takes 180 s. Before any progress, or before OnWork, the
		/// result is TimeSpan.MaxValue.
		/// </summary>
		public TimeSpan CalcRemainingTime() {
			if(LastPercent > 0 &&
				startTime != default(DateTime)) {
				double total = DateTime.Now.Subtract(startTime).TotalSeconds;
				//  calc remaining time
				return TimeSpan.FromSeconds((100 - LastPercent) / (LastPercent / total));
			}
			return TimeSpan.MaxValue;
		}

		/// <summary>
		/// CleanUp runs only for a Successful status, so inputs are never deleted after a failure
		/// or cancel.
		/// </summary>
		protected override void OnCompleted(SyncCompletedEventArgs e) {
			base.OnCompleted(e);
			if(e.Status == TaskCompletedStatus.Successful) {
				CleanUp();
			}
		}

		/// <summary>
		/// Returns false when there is no converter (before setup or after disposal) or when the
		/// COM call returns anything but S_OK. Resume follows the same rule.
		/// </summary>
		public bool Pause() {
			bool succ = false;
			if (converter != null) {
				succ = converter.Pause() == COMHelper.S_OK;
			}
			return succ;
		}

		public bool Resume() {
			bool succ = false;
			if (converter != null) {
				succ = converter.Resume() == COMHelper.S_OK;
			}
			return succ;
		}

		/// <summary>
		/// Inputs are deleted only when not merging and DeleteOriginalFile is set; sources that are
		/// not IFileSystemInfoDeletion are skipped. Each deletion is tried up to 3 times, with a 3
		/// s sleep after every failed attempt.
		/// </summary>
		void CleanUp() {
			if(!convertSettings.Merge) {
				if(convertSettings.DeleteOriginalFile) {
					foreach(IFileProvider file in sources) {
						int retryCount = 3;
						while(retryCount > 0) {
							try {
								IFileSystemInfoDeletion deleter = file as IFileSystemInfoDeletion;
								if(deleter != null) {
									deleter.Delete();
								}
								break;
							} catch(Exception ex) {
								Loger.Write("Delete input File Error:", ex);
							}
							--retryCount;
							Sleep(3000);
						}
					}
				}
			}
			if (convertSettings.OpenFolderOnComplete) {
				FileUtils.ExplorerFile(OutputFileName);
			}
		}

		/// <summary>
		/// Clears only the success flag; ErrorReason is left as it was.
		/// </summary>
		public void Failed() {
			this.IsSuccess = false;
		}
		/// <summary>
		/// Called from the converter's progress callback. It records the result before waking
		/// StartConverter; a late callback finds the event closed and wakes no one.
		/// </summary>
		private void OnConvertCompleted(bool succeeded) {
			this.IsSuccess = succeeded;
			AutoResetEvent evt = convertDoneEvent;
			if(evt != null) {
				try {
					evt.Set();
				} catch(ObjectDisposedException) {
				}
			}
		}
		public string OutputFileName {
			get {
				return outputFileName;
			}
		}

		/// <summary>
		/// Stays None unless CheckDiskSpace found too little space.
		/// </summary>
		public ConversionTaskErrorReason ErrorReason {
			get {
				return this.errorReason;
			}
		}
	
		/// <summary>
		/// Marshalled by reference so the remote converter calls back into this process. A null
		/// lifetime service gives the agent an unlimited lease, so it is not collected while the
		/// converter still holds it.
		/// </summary>
		private class ConvertProgressAgent : MarshalByRefObject, IMediaConvertProgress {
			ConversionTaskItem owner;
			public ConvertProgressAgent(ConversionTaskItem owner) {
				this.owner = owner;
			}
			public override object InitializeLifetimeService() {
				return null;
			}
			#region IMediaConvertProgress Members
			/// <summary>
			/// Only the two encoding steps report progress; the percent is integer math, so 37 of
			/// 150 gives 24. Returning -1 when a handler sets Cancel asks the converter to stop.
			/// STOP and error steps end the wait as failed, DONE ends it as succeeded, and other
			/// steps are ignored.
			/// </summary>
			int IMediaConvertProgress.OnProgress(MediaEncodingStep step, int progress, int progressMax) {
				int result = 0;
				switch(step) {
					case MediaEncodingStep.Step_FrameConvert:
					case MediaEncodingStep.Step_CreateMPG1:
						CancelableProgressChangedEventArgs e = new CancelableProgressChangedEventArgs(progress * 100 / progressMax, null);
						owner.OnProgress(e);
						if(e.Cancel) {
							result = -1;
						}
						break;
					
					//Remote server cancel the operation, do not report file
					case MediaEncodingStep.Step_STOP:
						owner.OnConvertCompleted(false);
						break;
					case MediaEncodingStep.Step_ERROR: //  exception
					case MediaEncodingStep.Step_ERROR_OUTOFMEMORY:
						owner.OnConvertCompleted(false);
						break;
					case MediaEncodingStep.Step_DONE:
						owner.OnConvertCompleted(true);
						break;
				}
				return result;
			}
			#endregion
		}
	}
}
