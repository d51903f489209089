/*
 * Holds the lazily created SetupLogicCore used by Program, together with the static SetupFinished
 * event that the core raises to end the run. The event passes that instance as sender, which is
 * null if Instance has not been read yet.
 */
using System;
using DORTAVO.Installer.Core;
using System.Runtime.Remoting;
using System.Runtime.CompilerServices;

namespace DORTAVO.Installer.Remoting
{
		/// <summary>
		/// インストールロジックコアを管理する入り口
		/// </summary>
		public class SetupLogicGateWay
		{
				#region SetupFinishedイベント管理

				/// <summary>
				/// SetupFinishedイベント
				/// </summary>
				public static event EventHandler SetupFinished;

				/// <summary>
				/// SetupFinishedイベントを発行
				/// </summary>
				public static void RaiseSetupFinishedEvent()
				{
						// Handlers run on the thread that raises the event, such as a timer or
						// process-exit thread; with no subscriber the call does nothing.
						if (SetupFinished != null)
						{
								//SetupFinishedイベントを発生
								SetupFinished(instance, EventArgs.Empty);
						}
				}

				#endregion

				/// <summary>
				/// インストーラー管理クラス
				/// </summary>
				static SetupLogicCore instance;

				/// <summary>
				/// インストーラー管理クラスのインスタンスを取得
				/// </summary>
				public static SetupLogicCore Instance
				{
						get
						{
								if (instance == null)
								{
										instance = new SetupLogicCore();
								}

								return instance;
						}
				}
		}
}
