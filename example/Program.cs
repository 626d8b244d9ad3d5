//------------------------------------------------------------------------------
//*  File Name: Program
//*
//*  Description: HttpRequestMakerの使用例
//------------------------------------------------------------------------------
/*! @{
    @file   : Program.cs
    @brief  : HttpRequestMakerの使用例
@} */
//------------------------------------------------------------------------------
// ライブラリインポート
using System;
using WebPublisherServer;

namespace Example
{
    /*!
     * @brief HttpRequestMakerでPOSTし、返答を表示する例
     */
    public class Program
    {
        //------------------------------------------------------------------------------
        /*!
         * @brief  エントリポイント
         * @param args URL [--user id:password] [name=value ...]
         * @retval なし
         */
        static void Main(string[] args)
        {
            // The URL must come first; with no arguments at all, args[0] throws
            // IndexOutOfRangeException before any request is made.
            HttpRequestMaker maker = new HttpRequestMaker();
            maker.url = args[0];
            // Every later argument is either "--user" followed by id:password, or a name=value
            // field, and fields are added in the order given.
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--user")
                {
                    // The pre-increment takes the next argument as the credential, so the loop
                    // skips it. A trailing "--user" with nothing after it throws here.
                    string user = args[++i];
                    // Only the first colon splits, so the password may hold colons: "bob:a:b"
                    // gives id "bob" and password "a:b". With no colon, IndexOf returns -1 and
                    // Substring throws.
                    int colon = user.IndexOf(':');
                    maker.SetUserCredential(user.Substring(0, colon), user.Substring(colon + 1));
                }
                else
                {
                    // Only the first '=' splits, so "q=a=b" adds name "q" with value "a=b". An
                    // argument without '=' makes Substring throw.
                    int eq = args[i].IndexOf('=');
                    maker.param_list.Add(args[i].Substring(0, eq), args[i].Substring(eq + 1));
                }
            }
            Console.WriteLine(maker.HttpRequestPost());
        }
        //------------------------------------------------------------------------------
    }
}
