//------------------------------------------------------------------------------
//*  File Name: HttpRequestMaker
//*
//*  Description: Http通信を行うクラス
//------------------------------------------------------------------------------
/*! @{
    @file   : HttpRequestMaker.cs
    @brief  : Http通信を行うクラス
@} */
//------------------------------------------------------------------------------
// ライブラリインポート
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

namespace WebPublisherServer
{
    /*!
	 * @brief Http通信を行うクラス
     */
    public class HttpRequestMaker
    {
        //------------------------------------------------------------------------------
        /*!@{
		 * @brief	urlを設定、取得
         */
        public string url
        {
            // Returns the target address as last set; it starts as an empty string, which
            // HttpRequestPost cannot turn into a Uri, so it must be set before posting.
            get { return _url; }
            set { _url = value; }
        }

        /*!@{
		 * @brief	パラメータリストを設定、取得
         */
        public System.Collections.Specialized.NameValueCollection param_list
        {
            get { return _values; }
            set { _values = value; }
        }
        //------------------------------------------------------------------------------
        //------------------------------------------------------------------------------
        /*!
         * @brief ユーザーの認証情報を設定
         * @param id ユーザーID
         * @param pwd パスワード
         * @return なし
         */
        public void SetUserCredential(string id, string pwd)
        {
            _id = id;
            _pwd = pwd;
        }
        //------------------------------------------------------------------------------
        string _url = string.Empty;
        /// <summary>
        /// Holds the form fields that CreatePostData encodes in collection order; replacing it
        /// through param_list swaps the whole set rather than merging.
        /// </summary>
        NameValueCollection _values = new NameValueCollection();
        /// <summary>
        /// Together with _pwd, stays null until SetUserCredential is called; credentials are
        /// attached to a request only when both are non-null, though empty strings still count.
        /// </summary>
        string _id;
        string _pwd;
        //------------------------------------------------------------------------------
        //------------------------------------------------------------------------------
        /*!
         * @brief コンストラクタ
         */
        public HttpRequestMaker()
        {
        }
        //------------------------------------------------------------------------------
        /*!
        * @fn void EncodeAndAddItem()
        * @brief  URLエンコード処理付きParamKey,Valueをセット
        * @param baseRequest   ベースエンコードデータ
        * @param key           キー
        * @param dataItem      値
        * @retval  なし
        */
        private void EncodeAndAddItem(ref System.Text.StringBuilder baseRequest, string key, string dataItem)
        {
            //Null check
            if (baseRequest == null)
            {
                // Because the builder is passed by ref, a null one is replaced here and the caller
                // sees the new instance.
                baseRequest = new System.Text.StringBuilder();
            }

            // An empty builder means this is the first pair, so the separator goes only between
            // pairs and never in front of the first one.
            if (baseRequest.Length != 0)
            {
                baseRequest.Append("&");
            }

            // Only the value is URL-encoded; the key is appended as given, so keys must already be
            // safe for a form body.
            baseRequest.Append(key);
            baseRequest.Append("=");
            // Values are encoded with HttpUtility, so the pair a / "x y" becomes "a=x+y"; a null
            // value adds nothing after "=".
            baseRequest.Append(System.Web.HttpUtility.UrlEncode(dataItem));
        }
        //------------------------------------------------------------------------------
        /*!
         * @fn string CreatePostData()
         * @brief  POSTリクエストのパラメータ作成機能
         * @date 2013.11.18
         * @param なし
         * @retval  作成したパラメータ文字列
         */
        private string CreatePostData()
        {
            StringBuilder postdata = new StringBuilder();
            // Each distinct key yields one pair; a key added twice with "1" and "2" is read back
            // as the comma-joined "1,2". An empty collection gives an empty body.
            for (int i = 0; i < param_list.Count; i++)
            {
                //Append PostParametes.
                EncodeAndAddItem(ref postdata, param_list.GetKey(i), param_list[i]);
            }
            return postdata.ToString();
        }
        //------------------------------------------------------------------------------
        /*!
         * @fn string HttpRequestPost()
         * @brief  POSTリクエスト送信機能
         *           http(s)プロトコルでPOSTし、レスポンスをstring型変数に格納する。
         * @date 2013.11.18
         * @param なし
         * @retval  読み込み結果
         */
        public string HttpRequestPost()
        {
            // POST リクエスト生成
            HttpWebRequest postRequest = null;
            // Parsing happens before anything is sent, so an empty or relative url fails here with
            // a UriFormatException.
            Uri uri = new Uri(this.url);
            //POST パラメータの作成
            string postdata = CreatePostData();
            //Create HTTP request to the URL.
            postRequest = (HttpWebRequest)WebRequest.Create(uri);

            //認証の設定
            if ((_pwd != null) && (_id != null))
            {
                postRequest.Credentials = new NetworkCredential(_id, _pwd);
            }

            //Set Method Property to POST.
            postRequest.Method = "POST";
            //Set Content Type Property.
            postRequest.ContentType = "application/x-www-form-urlencoded";
            //Set ContentLength Property
            postRequest.ContentLength = postdata.Length;
            // POST リクエスト送信
            using (Stream RequestStream = postRequest.GetRequestStream())
            {
                //Encode 
                byte[] Tmpbuf = Encoding.UTF8.GetBytes(postdata);
                // The body is written and the request stream disposed before GetResponse is
                // called; the response cannot be read until the stream is closed.
                RequestStream.Write(Tmpbuf, 0, Tmpbuf.Length);
            }

            string rstring = string.Empty;
            // GetResponse throws a WebException for error statuses such as 404 or 500, so those
            // never reach the status check below.
            using (HttpWebResponse response = (HttpWebResponse)postRequest.GetResponse())
            {
                // Only a 200 reply has its body read as UTF-8; other success codes such as 201 or
                // 204 leave the result as an empty string.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
                        {
                            rstring = sr.ReadToEnd();
                        }
                    }
                }
                response.Close();
            }
            // Returns either the whole response text or the empty string set above; failures
            // surface as exceptions, not as a return value.
            return rstring;
        }
        //------------------------------------------------------------------------------
    }
}
