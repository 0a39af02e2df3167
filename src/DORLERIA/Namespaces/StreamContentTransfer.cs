using DORLERIA.Interfaces;
using DORLERIA.Streams;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Namespaces;

/// <summary>
/// Tracks one stream transfer and holds pins on the contents involved until SetResult or
/// SetIneffective releases them.
/// </summary>
public class StreamContentTransfer
{
	public readonly ITransferContext TC;
	public readonly IEnumerable<string> Path;
	public readonly IDirectedStreamContent SourceContent;
	public readonly object SourceRepository;
	public readonly object Policies;

	private object?[]? _destinations; // set once,
	private readonly List<IStreamContent> _pinned; // pinned content...
	public IEnumerable<object> Destinations => _destinations ?? throw new InvalidOperationException("E2320-08: destinations were not set.");

	public StreamContentTransfer (ITransferContext tc, IDirectedStreamContent sc, object source, IEnumerable<string> path)
	{
		Path	= path;
		SourceContent = sc ?? throw new ArgumentNullException();
		SourceRepository = source;
		TC = tc;
		_pinned = new List<IStreamContent>();

		// pin the source content too, because it contains details that could last beyond the scope of a transfer..
		CapturePin(SourceContent,true);

		// used below, if needed by the callee...
		if (SourceContent.SelectedRepository == null) 
			SourceContent.SetSelectedRepository(SourceRepository);
	}

	public override string ToString() { return "SCT(" + SourceContent.OriginalDigest?.To7String() + ")";}
		
	/// <summary>
	/// Can be set once only; a second call throws.
	/// </summary>
	public void SetDestinations(IEnumerable<object?> destinations) 
	{
		// note: only single setting allowed...
		if (_destinations == null) 
		{
			_destinations = destinations.ToArray();
		}
		else 
		{
			throw new InvalidOperationException("E2320-07: destinations were already assigned.");
		}
	}

	public IStreamContent GetEffectiveStreamContent(IStreamContent sc)
	{
		// pin the content if it was created..
		if (SourceContent is DORLERIA.Content.Streams.DirectedStreamContent dsc) 
		{
			// PinCurrent already pins, so the result is only recorded, not pinned again.
			sc = dsc.PinCurrent(this);
			CapturePin(sc,false);
		}
		return sc;
	}

	public void SetResult(IStreamContent result)
	{
		result = result ?? throw new ArgumentNullException();

		var repo = result.SelectedRepository;

		if (repo == null)
		{
			// Without a selected repository, the result is not registered, but the pins are still
			// released.
			Log.Warning("W2464-15: stream content transfer [" + this + "] requires [SelectedRepository].");
		}
		else if (result != SourceContent) 
		{
			// store this content as a registered static content...
			SourceContent.RegisterStaticContent(result);
		}

		// release pinned artifacts..
		ReleasePins();
	}

	public void SetIneffective()
	{
		// release pinned artifacts..
		ReleasePins();
	}
	
	private void CapturePin(IStreamContent argument, bool pin)
	{
		if (pin) argument.Pin(this);
		
		// this allows multiple threads to gather their locally copied pins into the transfer object 
		lock (_pinned) {
			_pinned.Add(argument);
		}
	}

	// Unpin all the previously pinned content...
	private void ReleasePins()
	{
		// gather up the pinned artifacts first, so errors raised during unpin happen outside the lock.
		IStreamContent[] pinned;
		lock (_pinned) {
			// The list is emptied under the lock, so each pin is released exactly once even when
			// calls race.
			pinned = _pinned.ToArray();
			_pinned.Clear();
		}
		foreach (var sc in pinned) sc.UnPin(this); // do this after lock to prevent overlocking -- the content read/write locks can be blocked by things that also hold namespace read locks, for example...
	}
}
