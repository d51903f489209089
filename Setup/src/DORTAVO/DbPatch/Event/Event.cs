using System;

namespace DORTAVO.DbPatch.Event
{

	/// <summary>
	/// Event handler delegate for <see cref="DORTAVO.DbPatch.PatchBase">PatchBase</see>.
	/// </summary>
	public delegate void PatchExceptionHandler(object sender, PatchExceptionEventArgs e);


	/// <summary>
	/// Defines the event parameters for <see cref="DORTAVO.DbPatch.PatchBase">PatchBase</see>'s 
	/// exception occurs event.
	/// </summary>
	public class PatchExceptionEventArgs : System.EventArgs
	{
		
		private Exception m_error;
		private string m_method = string.Empty;


		/// <summary>Represents Empty in PatchExceptionEventArgs.</summary>
		public static readonly PatchExceptionEventArgs Empty = new PatchExceptionEventArgs();


		/// <summary>Initializes a new instance of the <see cref="PatchExceptionEventArgs"/> class.</summary>
		public PatchExceptionEventArgs() {}

		/// <summary>Initializes a new instance of the <see cref="PatchExceptionEventArgs"/> class.</summary>
		/// <param name="error">The error.</param>
		/// <param name="method">The method.</param>
		public PatchExceptionEventArgs(Exception error, string method)
		{
			Error = error;
			Method = method;
		}


		/// <summary>Gets or sets the error.</summary>
		/// <value>The error.</value>
		public Exception Error
		{
			get { return m_error; }
			// The setters are protected, so values can only be supplied through the constructor or
			// a subclass.
			protected set { m_error = value; }
		}
		/// <summary>Gets or sets the method.</summary>
		/// <value>The method.</value>
		public string Method
		{
			get { return m_method; }
			protected set 
			{
				// Null is stored as an empty string, so Method is never null.
				if(value == null)
					m_method = string.Empty;
				else
					m_method = value;
			}
		}

		/// <summary>Returns string representating current instance.</summary>
		public override string ToString()
		{
			return ToString(Error, Method);
		}

		/// <summary>Returns string representation of the specified <paramref name="error"/>.</summary>
		/// <param name="error"><see cref="System.Exception">Exception</see> object.</param>
		/// <param name="method">Method name string.</param>
		public static string ToString(Exception error, string method)
		{
			// Without an exception there is nothing to describe, even if a method name is set.
			if(error == null)
				return string.Empty;

			string meth = string.Empty;
			if(method != null && !method.Equals(string.Empty))
				meth = string.Format(" @ {0}", method);
			// Produces e.g. System.IO.IOException : "message" @ Run; the " @ method" part is
			// dropped when method is empty.
			return
				string.Format("{0} : \"{1}\"{2}", error.GetType().ToString(), error.Message, meth);
		}
	}



}
