using System;

namespace DORTAVO.DbPatch.Data
{
	/// <summary>
	/// Error설정.
	/// </summary>
	public class ErrorData
	{
		private ErrorCode m_code;

		private string m_errorMessage = string.Empty;
		private string m_fatalMessage = string.Empty;

		private bool m_bHadError;
		private bool m_bHadFatalError;

		/// <summary>Initializes a new instance of the <see cref="ErrorData"/> class.
		/// </summary>
		public ErrorData() {}

		/// <summary>Gets or sets the error code.
		/// </summary>
		public ErrorCode Code
		{
			get { return m_code; }
			set { m_code = value; }
		}

		/// <summary>Gets or sets the error message.
		/// </summary>
		public string ErrorMessage
		{
			get { return m_errorMessage; }
			set 
			{ 
				m_errorMessage = value;
				// A null assignment is stored as an empty string, so ErrorMessage is never null.
				if(m_errorMessage == null)
					m_errorMessage = string.Empty;
			}
		}

		/// <summary>Gets or sets the fatal error message.
		/// </summary>
		public string FatalMessage
		{
			get { return m_fatalMessage; }
			set 
			{ 
				m_fatalMessage = value;
				// A null assignment is stored as an empty string, so FatalMessage is never null.
				if(m_fatalMessage == null)
					m_fatalMessage = string.Empty;
			}
		}

		/// <summary>Gets or sets a value indicating whether this <see cref="ErrorData"/> 
		/// had an error.</summary>
		/// <value>
		/// <c>true</c> if [had error]; otherwise, <c>false</c>.
		/// </value>
		public bool HadError
		{
			get { return m_bHadError; }
			set { m_bHadError = value;}
		}

		/// <summary>Gets or sets a value indicating whether this <see cref="ErrorData"/> 
		/// had a fatal error.</summary>
		/// <value><c>true</c> if [had fatal error]; otherwise, <c>false</c>.
		/// </value>
		public bool HadFatalError
		{
			get { return m_bHadFatalError; }
			set { m_bHadFatalError = value; }
		}

		/// <summary>
		/// You can't call this method.
		/// </summary>
		/// <param name="message">The message.</param>
		[Obsolete("[2007/05/22] marked obsolete", true)]
		public void AppendToError(string message)
		{
			m_errorMessage = string.Format("{0}\r\n{1}", m_errorMessage, message);
		}

		/// <summary>Appends to fatal.
		/// </summary>
		/// <param name="message">The message.</param>
		public void AppendToFatal(string message)
		{
			// Each message goes on a new line; since the field starts empty, the first append
			// leaves a leading line break.
			m_fatalMessage = string.Format("{0}\r\n{1}", m_fatalMessage, message);
		}

		/// <summary>Appends to fatal.
		/// </summary>
		/// <param name="format">The format.</param>
		/// <param name="args">The args.</param>
		public void AppendToFatal(string format, params string[] args)
		{
			this.AppendToFatal(string.Format(format, args));
		}

		/// <summary>Appends to fatal.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="method">The method.</param>
		public void AppendToFatal(Type type, string method)
		{
			string sTypeName = string.Empty;
			// Null or empty inputs are replaced with placeholders, giving a line such as "<no
			// type> @ <no method>".
			if(type == null)
				sTypeName = "<no type>";
			else
				sTypeName = type.ToString();


			if(method == null || method.Length <= 0)
				method = "<no method>";

			string msg = string.Format("{0} @ {1}", sTypeName, method);

			m_fatalMessage = string.Format("{0}\r\n{1}", 
					m_fatalMessage, msg);
		}
	}
}
