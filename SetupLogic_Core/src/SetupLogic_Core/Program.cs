/*
 * Runs the setup helper. It starts the remote service through the gateway, blocks the main thread
 * until SetupFinished is raised, then releases the remote channel and returns. Any exception along
 * the way is written to standard error.
 */
using System;
using System.Threading;

using DORTAVO.Installer.Remoting;

namespace SetupLogic_Core
{
	class Program
	{
		//メインスレッド刺激用オブジェクト
		private static AutoResetEvent resetEvent;

		static void Main(string[] args)
		{
			try
			{
				// Created unsignalled before the service starts, so a later Set from the event
				// handler wakes the wait exactly once.
				resetEvent = new AutoResetEvent(false);

				//SetupLogicGateWayを使用して
				//インスタンスを作成する
				SetupLogicGateWay.Instance.ApplicationStart();

				//SetupLogicGateWayが発行したイベントを取るイベントのイベント
				SetupLogicGateWay.SetupFinished += new EventHandler(Instance_SetupFinished);

				//イベントが発生したら終了する
				resetEvent.WaitOne();

				//リモート解放
				SetupLogicGateWay.Instance.ApplicationEnd();
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("不明な例外が発生しました：\"{0}\" ({1}) [{2}] @ {3}",
					ex.Message, ex.GetType(), ex.Source, ex.StackTrace);
			}
		}

		/// <summary>
		/// RemoteInstanceからのイベントを取る
		/// </summary>
		/// <param name="sender">SetupLogicCore</param>
		/// <param name="e">イベント引数</param>
		static void Instance_SetupFinished(object sender, EventArgs e)
		{
			//いったんWaitHandleをセットしておいて
			//Main関数に戻って、resetEvent.WaitOne()を解除する
			resetEvent.Set();
		}
	}
}
