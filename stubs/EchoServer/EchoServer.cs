//------------------------------------------------------------------------------
//*  File Name: EchoServer
//*
//*  Description: スタンドイン: HttpRequestMakerがPOSTするWebサーバーの代わり
//------------------------------------------------------------------------------
/*! @{
    @file   : EchoServer.cs
    @brief  : スタンドイン: 受け取った本文をそのまま返すWebサーバー
@} */
//------------------------------------------------------------------------------
// ライブラリインポート
using System;
using System.IO;
using System.Net;
using System.Text;

namespace EchoServer
{
    /*!
     * @brief Stand-in for the web server that HttpRequestMaker posts to.
     *        Answers each request with 200 and the body it sent, as UTF-8 text.
     */
    public class EchoServer
    {
        //------------------------------------------------------------------------------
        /*!
         * @brief  エントリポイント
         * @param args prefix [id password]
         * @retval なし
         */
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            bool auth = args.Length >= 3;
            if (auth)
            {
                // HttpListener answers 401 with a Basic challenge until credentials come.
                listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
            }
            listener.Start();
            Console.WriteLine("Listening on " + args[0]);
            while (true)
            {
                // GetContext can lose the request that follows HttpListener's own 401 challenge;
                // waiting on GetContextAsync does not.
                HttpListenerContext context = listener.GetContextAsync().Result;
                string body;
                using (StreamReader sr = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = sr.ReadToEnd();
                }
                if (auth)
                {
                    HttpListenerBasicIdentity identity = (HttpListenerBasicIdentity)context.User.Identity;
                    if ((identity.Name != args[1]) || (identity.Password != args[2]))
                    {
                        context.Response.StatusCode = 403;
                        context.Response.Close();
                        continue;
                    }
                }
                byte[] buf = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = 200;
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.OutputStream.Write(buf, 0, buf.Length);
                context.Response.Close();
            }
        }
        //------------------------------------------------------------------------------
    }
}
