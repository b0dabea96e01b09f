/*
 * Progress reporters that can be chained. A SingleProgress maps its own value range onto a slice
 * of a parent's range and forwards open, step, write and close calls to that parent.
 * SlicedProgress splits its range among child SingleProgress objects and reports their summed
 * progress, while NullProgress discards everything. Abort is sticky: a child reports aborted when
 * it or its parent is aborted, and Step returns false from then on.
 */
using System;

namespace System.Threading
{
	//{ AbstractProgress
		
	public abstract class AbstractProgress : IProgress
	{
		private bool _aborted;
		
		public abstract void Open(ulong min, ulong max);
		public abstract void Write(string message);
		public abstract bool Step(ulong value);
		public abstract void Close();
		
		public virtual void Abort()
		{
			_aborted = true;
		}
		
		public virtual bool Aborted { get { return _aborted; } }
	}
	
	//} AbstractProgress
	
	//{ NullProgress
	
	public class NullProgress : AbstractProgress
	{
		public override void Open(ulong min, ulong max) {}
		public override void Close() {}
		public override void Write(string message) {}
		
		/// <summary>
		/// Keeps returning true until Abort is called.
		/// </summary>
		public override bool Step(ulong value)
		{
			return ! Aborted;
		}
	}
	
	//} NullProgress

	//{ SingleProgress
	
	public class SingleProgress : AbstractProgress
	{
		public SingleProgress(IProgress parent, ulong min, ulong max)
		{
			_parent = parent;
			SetParentRange(min, max);
		}
		
		public SingleProgress(IProgress parent)
		{
			_parent = parent;
		}
		
		protected SingleProgress()
		{
		}
		
		/// <summary>
		/// _maxProgress is the width of the parent slice; values passed to DoStep lie between
		/// parentMin and parentMax.
		/// </summary>
		protected void SetParentRange(ulong min, ulong max)
		{
			_parentMin = min;
			_parentMax = max;
			_maxProgress = _parentMax - _parentMin;
			_parentRangeDefined = true;
		}
		
		private IProgress _parent;
		protected ulong _parentMin;
		protected ulong _parentMax;
		protected ulong _progress;
		protected ulong _maxProgress;
		protected bool _parentRangeDefined;
		protected ulong _min;
		protected ulong _max;
		private double _scale;
		private bool _useScale;
		private ulong _lastStep;
		private ulong _lastStepIt;
		private bool _opened;
		
		public ulong Progress { get { return _progress; } }
		
		/// <summary>
		/// Opening again with the same range is a no-op, while a different range throws. Without a
		/// parent range, the object's own range is passed through unscaled.
		/// </summary>
		public override void Open(ulong min, ulong max)
		{
			if (_opened)
			{
				if ((min != _min) || (max != _max))
					throw new ArgumentException();
				return;
			}
			_opened = true;
			_min = min;
			_max = max;
			if (!_parentRangeDefined)
			{
				SetParentRange(_min, _max);
				_useScale = false;
			}
			else
			{
				// Example: a parent slice of 200 to 300 and Open(0, 1000) give a scale of 0.1, so
				// Step(500) reports 250 to the parent.
				_scale = ((double)(_parentMax - _parentMin)) / ((double)(_max - _min));
				_useScale = true;
			}
			_lastStep = _min;
			_lastStepIt = _min;
			DoOpen(_parentMin, _parentMax);
		}
		
		public override void Write(string message)
		{
			DoWrite(message);
		}
		
		private ulong _treshold = 1;

		public ulong Treshold
		{
			get { return _treshold; }
			set { _treshold = value; }
		}
		
		private ulong _increment = 1;
		
		public ulong Increment
		{
			get { return _increment; }
			set { _increment = value; }
		}
		
		public bool StepIt()
		{
			_lastStepIt += _increment;
			return Step(_lastStepIt);
		}

		public override bool Step(ulong value)
		{
			if (value < _min)
				value = _min;
			if (value > _max)
				value = _max;
			
			// A step smaller than Treshold since the last forwarded value is dropped but still
			// reports the abort state.
			if (value < (_lastStep + _treshold))
				return ! Aborted;
				
			_lastStep = value;
			
			if (_useScale)
				_progress = Convert.ToUInt64((value - _min) * _scale);
			else
				_progress = Convert.ToUInt64(value - _min);
			if (_progress > _maxProgress)
				_progress = _maxProgress;
			
			return DoStep(_parentMin + _progress) && ! Aborted;
		}

		/// <summary>
		/// Marks the full slice as done. When never opened, it only sets progress, using a default
		/// slice of 0 to 10 if none was set, and does not close the parent.
		/// </summary>
		public override void Close()
		{
			if (_opened)
			{
				_opened = false;
				_progress = _maxProgress;
				DoClose();
			}
			else
			{
				if (!_parentRangeDefined)
					SetParentRange(0, 10);
				_progress = _maxProgress;
			}
		}
		
		public override bool Aborted
		{
			get 
			{ 
				if (_parent == null)
					return base.Aborted;
					
				return base.Aborted || _parent.Aborted; 
			} 
		}

		//{ Overridables

		protected virtual void DoOpen(ulong min, ulong max)
		{
			_parent.Open(min, max);
		}
		
		protected virtual void DoClose()
		{
			_parent.Close();
		}
		
		protected virtual void DoWrite(string message)
		{
			_parent.Write(message);
		}
		
		protected virtual bool DoStep(ulong value)
		{
			return _parent.Step(value);
		}
		
		//} Overridables
	}
	
	//} SingleProgress
	
	//{ SlicedProgress
	
	public class SlicedProgress : SingleProgress
	{
		public SlicedProgress(IProgress parent, ulong min, ulong max) : base(parent, min, max)
		{
		}
		
		public SlicedProgress(IProgress parent) : base(parent)
		{
		}
		
		protected SlicedProgress() : base()
		{
		}
		
		private System.Collections.Generic.List<SingleProgress> _items = new System.Collections.Generic.List<SingleProgress>();
		private ulong _addedMax;
		private bool _opened;
		
		public int Count { get { return _items.Count; } }
		
		public SingleProgress this[int index] { get { return _items[index]; } }
		
		/// <summary>
		/// Each child gets the next slice of this object's range; for example, Add(30) then Add(70)
		/// give slices 0 to 30 and 30 to 100.
		/// </summary>
		public SingleProgress Add(ulong range)
		{
			SingleProgress child = new SingleProgress(this, _addedMax, _addedMax+range);
			_addedMax += range;
			_items.Add(child);
			return child;
		}
		
		/// <summary>
		/// Children report through this object as their parent, so their offsets within their
		/// slices add up to the overall value. With the slices above, a finished first child plus
		/// 35 in the second gives 65.
		/// </summary>
		private bool InternalStep()
		{
			ulong value = 0;
			foreach (SingleProgress item in _items)
				value += item.Progress;
			return base.Step(value);
		}
		
		/// <summary>
		/// The arguments are ignored. The first call opens the base over 0 to the total of the
		/// slices added so far, and every call then re-sums the children.
		/// </summary>
		public override void Open(ulong min, ulong max)
		{
			if (! _opened)
			{
				_opened = true;
				base.Open(0, _addedMax);
			}
			InternalStep();
		}
		
		/// <summary>
		/// The passed value is ignored; progress is always recomputed from the children.
		/// </summary>
		public override bool Step(ulong value)
		{
			return InternalStep();
		}
		
		/// <summary>
		/// Closes the base only once the children's sum covers the full range, that is, when every
		/// child has reached the end of its slice.
		/// </summary>
		public override void Close()
		{
			InternalStep();
			ulong range = _maxProgress;
			if (! _parentRangeDefined)
				range = _addedMax;
			if (_progress == range)
				base.Close();
		}
		
		/// <summary>
		/// Closing a child that was never opened still sets its progress to its full slice, so
		/// skipped work counts as done.
		/// </summary>
		public void Skip(SingleProgress item)
		{
			item.Close();
			Close();
		}
		
		public void SkipAll()
		{
			foreach (SingleProgress item in _items)
				Skip(item);
		}
	}
	
	//} SlicedProgress
}
