//------------------------------------------------------------------------------
//*  File Name: HttpRequestMakerTests
//*
//*  Description: HttpRequestMakerのテスト
//------------------------------------------------------------------------------
/*! @{
    @file   : HttpRequestMakerTests.cs
    @brief  : HttpRequestMakerのテスト
@} */
//------------------------------------------------------------------------------
// ライブラリインポート
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace WebPublisherServer.Tests
{
    /*!
     * @brief HttpRequestMakerのテスト
     */
    public class HttpRequestMakerTests
    {
        //------------------------------------------------------------------------------
        /*!
         * @brief  127.0.0.1の空きポートでHttpListenerを起動し、各リクエストを処理する
         * @param scheme   認証方式
         * @param handler  リクエストと受信した本文を受け取り、返答を書く処理
         * @retval  起動したリスナー
         */
        static HttpListener Serve(AuthenticationSchemes scheme, Action<HttpListenerContext, string> handler)
        {
            // Binding to port 0 makes the OS pick a free loopback port. The port is read and then
            // released, so HttpListener can claim it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            HttpListener listener = new HttpListener();
            // HttpListener requires a prefix to end in "/". The tests also rely on that slash when
            // they append paths such as "created".
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            // With Basic, HttpListener itself answers the 401 challenge, and the handler only runs
            // once credentials arrive. With Anonymous, every request reaches the handler.
            listener.AuthenticationSchemes = scheme;
            listener.Start();
            // The accept loop runs on a pool thread so the test thread can make blocking POSTs
            // against it. The loop ends once disposal stops the listener.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    // GetContext can lose the request that follows HttpListener's own 401 challenge;
                    // waiting on GetContextAsync does not.
                    HttpListenerContext context = listener.GetContextAsync().Result;
                    // The request body is read to a string before the handler sees it. The handler
                    // must set the status and headers and write the body, but must not close the
                    // response.
                    using (StreamReader sr = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        handler(context, sr.ReadToEnd());
                    }
                    // Closing the response here sends whatever the handler wrote.
                    context.Response.Close();
                }
            });
            return listener;
        }
        //------------------------------------------------------------------------------
        /*!
         * @brief  応答本文をUTF-8で書く
         */
        static void Reply(HttpListenerContext context, int status, string text)
        {
            // The status is set before the first write because HttpListener sends headers at that
            // write. For the same reason, callers set ContentType before calling Reply.
            byte[] buf = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(buf, 0, buf.Length);
        }
        //------------------------------------------------------------------------------
        [Fact]
        public void PostsEncodedFieldsAndReadsReplyAsUtf8()
        {
            // The handler fills this on the server thread before it replies, so it is already set
            // when HttpRequestPost returns.
            string received = null;
            using (HttpListener listener = Serve(AuthenticationSchemes.Anonymous, (context, body) =>
            {
                received = context.Request.ContentType + " " + body;
                // The header claims iso-8859-1 while the bytes are UTF-8. Expecting "ok ✓" means
                // HttpRequestPost decodes as UTF-8 whatever charset is declared.
                context.Response.ContentType = "text/plain; charset=iso-8859-1";
                Reply(context, 200, "ok ✓");
            }))
            {
                HttpRequestMaker maker = new HttpRequestMaker();
                maker.url = listener.Prefixes.First();
                maker.param_list.Add("a", "1");
                // The two values for "a" are expected as one field, "a=1%2c2", with the comma that
                // joins them percent-encoded.
                maker.param_list.Add("a", "2");
                maker.param_list.Add("b", "x y");
                // This is expected as "%c3%a9%26%3d": the UTF-8 bytes of é, then & and = escaped
                // so they cannot split fields. A space, as in "x y", becomes "+".
                maker.param_list.Add("c", "é&=");

                Assert.Equal("ok ✓", maker.HttpRequestPost());
                Assert.Equal("application/x-www-form-urlencoded a=1%2c2&b=x+y&c=%c3%a9%26%3d", received);
            }
        }
        //------------------------------------------------------------------------------
        [Fact]
        public void AnswersBasicChallengeOnlyWithBothIdAndPassword()
        {
            string seen = null;
            using (HttpListener listener = Serve(AuthenticationSchemes.Basic, (context, body) =>
            {
                HttpListenerBasicIdentity identity = (HttpListenerBasicIdentity)context.User.Identity;
                seen = identity.Name + "/" + identity.Password;
                Reply(context, 200, "hi");
            }))
            {
                HttpRequestMaker maker = new HttpRequestMaker();
                maker.url = listener.Prefixes.First();

                // With an id but a null password, the expected 401 and the null seen show that the
                // challenge is left unanswered.
                maker.SetUserCredential("alice", null);
                WebException ex = Assert.Throws<WebException>(() => maker.HttpRequestPost());
                Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)ex.Response).StatusCode);
                Assert.Null(seen);

                // The same maker is reused; this second call replaces the earlier credential.
                maker.SetUserCredential("alice", "s3cret");
                Assert.Equal("hi", maker.HttpRequestPost());
                Assert.Equal("alice/s3cret", seen);
            }
        }
        //------------------------------------------------------------------------------
        [Fact]
        public void ErrorPaths()
        {
            HttpRequestMaker maker = new HttpRequestMaker();
            // With url never set, HttpRequestPost is expected to throw UriFormatException before
            // any server exists.
            Assert.Throws<UriFormatException>(() => maker.HttpRequestPost());

            string received = null;
            using (HttpListener listener = Serve(AuthenticationSchemes.Anonymous, (context, body) =>
            {
                received = body;
                // The path picks the status: "/created" gets 201, and every other path gets 500.
                Reply(context, context.Request.Url.AbsolutePath == "/created" ? 201 : 500, "not read");
            }))
            {
                maker.url = listener.Prefixes.First() + "created";
                // No fields were added, so the posted body is empty. The 201 reply is expected to
                // give "" even though the server wrote "not read".
                Assert.Equal("", maker.HttpRequestPost());
                Assert.Equal("", received);

                maker.url = listener.Prefixes.First() + "fail";
                // A 500 status surfaces as a WebException whose Response carries the status code.
                WebException ex = Assert.Throws<WebException>(() => maker.HttpRequestPost());
                Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse)ex.Response).StatusCode);
            }
        }
        //------------------------------------------------------------------------------
    }
}
