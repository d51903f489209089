/*
 * Result codes returned by IRemoteService.CompanyLogin. Success is the first member, so it is also
 * the value of a default-initialized AuthenticateStatus.
 */
namespace DORTAVO.Remoting
{
    /// <summary>
    /// 認証状態
    /// </summary>
    public enum AuthenticateStatus
    {
        Success,        //ログイン成功
        LoginFailed,    //ログイン失敗
        Suspension,     //契約一時停止
        NoContract,     //無契約
        BeforeConvert,  //version4からの変換が終わっていない
        SoapException,  //セキュリティキーがおかしい
        WebException,   //ネットワークがおかしい
        UnknownError,   //原因不明のエラー（基本的に起こるはずのない状態）
        OfflineMode,    //オフラインモード  
        DifferentUSB,   // Ｓ２，障害#42698，ＰＭＣ）違う会社USBでＯＦＦ
        NeverLogin       //Ｅ５，障害#50915，ＰＭＣ）初回契約ログイン後にオフラインで起動
    }
}
