namespace DORTAVO.DbPatch.Data
{
	/// <summary>
	/// エラーコードを定義します。
	/// </summary>
	public enum ErrorCode
	{
		/// <summary>
		/// 内部コード用です。
		/// </summary>
		Unknown = 0,

		#region インストールデータ解析
		/// <summary>
		/// インストールデータファイルが存在しない。
		/// </summary>
		InstallDataFileNotFound = 10,

		/// <summary>
		/// インストールデータファイルは壊れている。
		/// </summary>
		InstallDataFileCorrupt = 11,
		#endregion 

		#region インポート
		/// <summary>
		/// SQLステートメントのインポートに失敗した。
		/// </summary>
		SqlStatementImportFailed = 103,

		/// <summary>
		/// 接続文字列の取得に失敗した。
		/// </summary>
		SqlConnectionTextGetFailed = 102,
		#endregion 

		#region 接続
		/// <summary>
		/// 接続に失敗した。
		/// </summary>
		ConnectionOpenFailed = 111,

		/// <summary>
		/// 接続のクローズに失敗した。
		/// </summary>
		ConnectionCloseFailed = 112,
		#endregion

		#region トランザクション
		/// <summary>
		/// トランザクションの開始に失敗した。
		/// </summary>
		TransactionBeginFailed = 121,

		/// <summary>
		/// トランザクションの終了に失敗した。
		/// </summary>
		TransactionCommitFailed = 122,

		/// <summary>
		/// トランザクションのロールバックに失敗した。
		/// </summary>
		TransactionRollbackFailed = 123,
		#endregion 

		#region DDLファイル
		/// <summary>
		/// SQLファイルが見つからない、または正しく読み取れない。
		/// </summary>
		FileSqlScriptReadFailed = 201,
		#endregion

		#region パッチ導入
		/// <summary>
		/// パッチのディレクトリが存在しない。
		/// </summary>
		PatchRootFolderNotExist = 301,

		/// <summary>
		/// PMC
		/// </summary>
		PatchPmcDataGetFailed = 302,

		/// <summary>
		/// TableSchema
		/// </summary>
		PatchTableSchemaReadFailed = 303,

		/// <summary>
		/// Values 304 to 306 continue the patch group (301 onward); the number groups follow the
		/// regions, with the import group at 102 and 103.
		/// </summary>
		PatchTableSchemaDataNull = 304,

		PatchTableSchemaDeleteFailed = 305,

		PatchTableSchemaInsertFailed = 306
		#endregion 
	}
}
