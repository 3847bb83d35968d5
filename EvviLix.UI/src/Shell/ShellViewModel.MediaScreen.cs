using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

public sealed partial class ShellViewModel : ObservableObject
{
	/// "Stop recording": attaches the capture to the recorded item, transcribes
	/// it locally when a speech-to-text tool is found, and appends a recording
	/// section to the item's body.
	public async Task MediaStop()
	{
		// Local copy: the finally below clears the field, but rec.Elapsed is still read for the
		// section.
		var rec = recorder;
		// RecordingBusy turns a second stop into a no-op while the first is still finishing.
		if (rec is null || RecordingBusy) return;
		RecordingBusy = true;
		string path;
		try
		{
			Say("Finishing the recording…");
			path = await rec.Stop();
		}
		finally
		{
			// Release the recorder before any network I/O so the UI
			// never shows Recording=true while the recorder is gone.
			recorder = null;
			Recording = false;
			RecordingPaused = false;
			recordingTimer?.Stop();
			RecordingBusy = false;
		}
		var item = recordingItem;
		// One timestamp names the file and heads the section, so the two always match.
		var stamp = DateTime.Now;
		var name = $"recording-{stamp:yyyyMMdd-HHmmss}.mp4";
		var data = await File.ReadAllBytesAsync(path);
		// 1048576 bytes per MB: 5242880 bytes shows as 5.0 MB.
		Say($"Uploading {name} ({data.Length / 1048576.0:0.0} MB)…");
		var att = await Server.AddItemAttachment(item, name, "video/mp4", data);
		var open = CurrentCase;
		if (open is not null && open.Item.Number == item)
			await ReloadCaseKeeping(item, Of(open.Item));

		// Transcribe the recording locally when a speech-to-text tool is found.
		var found = await Transcribers.Find(recordingFfmpeg);
		string note;
		if (found is null)
		{
			note = "_Transcription skipped: no local speech-to-text found. Install whisper.cpp (whisper-cli) or openai-whisper (pip install openai-whisper), or set EVVILIX_WHISPER_MODEL for ffmpeg's whisper filter._";
		}
		else
		{
			Say($"Recording attached; transcribing with {found.Name}…");
			try
			{
				// Runs off the UI thread; a failure becomes the note, so the section is still
				// appended.
				var transcript = await Task.Run(() => found.Transcribe(path));
				note = transcript.Length > 0 ? transcript : "_(no speech recognised)_";
			}
			catch (Exception e)
			{
				note = $"_Transcription failed ({found.Name}): {e.Message}_";
			}
		}

		// mm\:ss prints minutes and seconds only: 125 seconds shows 02:05.
		var section = $"### Recording ({stamp:yyyy-MM-dd HH:mm})\n\n[▶ {name}](attachment:{att.Id}) · {rec.Elapsed:mm\\:ss}\n\n{note}\n";
		var viewing = CurrentCase;
		if (viewing is not null && viewing.Item.Number == item && !ViewingVersion)
		{
			EdBody = InsertAt(EdBody, null, section);
			await CommitCaseFields();
		}
		else
		{
			// Not the item on screen (or viewing history that mustn't gain
			// edits): append through the vault to its current text.
			var cur = (await Server.Case(item)).Item;
			await Server.ItemUpdate(item, new ItemEdit { Body = InsertAt(cur.Body, null, section) });
		}
		Say(found is null
			? $"#{item}: recording attached. Transcription skipped: no local speech-to-text found. Install whisper.cpp (whisper-cli) or openai-whisper (pip install openai-whisper), or set EVVILIX_WHISPER_MODEL for ffmpeg's whisper filter."
			: $"#{item}: recording attached and transcribed");
	}
}
