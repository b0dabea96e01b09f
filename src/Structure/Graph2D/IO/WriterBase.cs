namespace Structure.Graph2D.IO {
  using System;
  using System.Drawing;
  using System.Windows.Forms;

  /// <summary>
  /// This class is an abstract base class and provides methods used by derived classes to dump a 
  /// graph structure into a file.
  /// </summary>
  public abstract class WriterBase : IWriter, IDisposable {
    #region Class Variable

    private Control _control = null;
    private Graphics _canvas = null;
    #endregion

    #region IWriter Members

    public abstract void Write(Node item);

    public abstract void Write(Edge item);

    protected Graphics Canvas {
      get {
        if (this._canvas == null) {
          this._control = new Control();
          this._canvas = this._control.CreateGraphics();
        }
        return this._canvas;
      }
    }
    #endregion

    #region Class Constructor
    protected WriterBase() {

      // nothing to do ...
    }
    #endregion

    #region IDisposable Members

    public virtual void Close() {

      // Release the System resources.
      if (_canvas != null) {
        _canvas.Dispose();
        _canvas = null;
      }

      // Release the System resources.
      if (_control != null) {
        _control.Dispose();
        _control = null;
      }
    }

    public void Dispose() {

      // Call dispose(true) here to fire the garbage collector.
      this.Dispose(true);

      // Isn't this interesting: GC.SuppressFinalize signals the .NET Framework that
      // the destructor for this class need not be run.  In general, this 
      // indication is not that important.  Because we are addressing the 
      // destructor explicitly, this call is quite valuable.  This call ensures
      // that, if the object is already finalized, it won't be double-finalized.
#if !PocketPC
      System.GC.SuppressFinalize(this);
#endif
    }

    private void Dispose(bool disposing) {

      // Release all resources. From the finalizer the canvas, the control and the output
      // may already be finalized, so they are left to their own finalizers.
      if (disposing)
        this.Close();
    }

    ~WriterBase() {
     this.Dispose(false);
    }
    #endregion
  }
}
