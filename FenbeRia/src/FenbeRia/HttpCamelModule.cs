/*
 * Handles requests whose path starts with /camel/ and returns false for any other path. A POST to
 * /camel/post/backup passes the body text and sender IP to the shared Camel object. A POST to
 * /camel/post/auth parses a JSON body into an AuthMessage for the certify center. Both run on the
 * thread pool, so the 200 reply is sent before that work finishes. A GET gets a fixed plain-text
 * greeting, and any other method gets 400.
 */
using System;
using HttpServer;
using System.Net;
using HttpServer.Sessions;
using HttpServer.HttpModules;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using System.Threading;
using DravoTix;
using FenbeRia.CamelLib;
using System.Net.Sockets;
namespace FenbeRia
{
	public class HttpCamelModule: HttpModule
	{
		public override bool Process(IHttpRequest request, IHttpResponse response, IHttpSession session)
		{
			string uri = request.Uri.AbsolutePath;
			Logger.Instance.Debug("received request: "+uri);
			if(!uri.StartsWith("/camel/")){
				Logger.Instance.Error("HttpCamelModule can't handle it");
				return false;
			}
			Logger.Instance.Info("HttpCamelModule handled it");
            /**
             * 处理POST请求
             */
			if(request.Method == "POST") {
				// A POST to any other path under /camel/ still falls through to the 200 reply,
				// with nothing processed.
				if(uri.StartsWith("/camel/post/backup")){
					HandlePost(request, response);
                }else if(uri.StartsWith("/camel/post/auth")){
                    HandleAuthPost(request, response);
                }
				// The status is 200 whatever the queued work later does, and the connection is
				// closed right after sending.
				response.Status = HttpStatusCode.OK;
				response.Send();
				response.Disconnect();	
			}
			
			/**
			 * 处理GET请求
			 */
			else if(request.Method == "GET") {
				// Example for /camel/foo/bar: IndexOf from index 2 finds the slash at 6, the next
				// slash is at 10, so function_name is "foo" and action_name is "bar".
				int function_end = 0;
				function_end = uri.IndexOf("/",2);
				int action_end = uri.IndexOf("/",function_end+1);
				string function_name = uri.Substring(function_end+1,action_end-function_end-1);
				string action_name = uri.Substring(action_end+1);
				
				string s = "hello, world";
				response.Status = HttpStatusCode.OK;
				// Count() gives the number of characters, which equals the UTF-8 byte count only
				// because this text is ASCII.
				response.ContentLength = s.Count();
				response.ContentType = "text/plain";
				response.SendHeaders();
				response.SendBody(Encoding.UTF8.GetBytes(s));
				
			}else{
				response.Status = HttpStatusCode.BadRequest;
				response.ContentLength = 0;
				response.ContentType = "text/plain";
				response.Send();				
			}
			
			return true;
		}

        /**
         * 处理POST消息体
         */
		private void HandlePost(IHttpRequest req, IHttpResponse res){
			byte[] bodyBytes = req.GetBody();
            string body = Encoding.UTF8.GetString(bodyBytes);
            // The body and the sender IP are copied into locals before queuing, so the work item
            // needs nothing from the request, which Process disconnects right after.
            string ip = req.RemoteEndPoint.Address.ToString();
            System.Threading.ThreadPool.QueueUserWorkItem(obj =>{
            
                                Camel.getCamel().HandlePost(ip,body);
                                return;} );
		}
        /**
         * 处理认证POST消息体
         */
        private void HandleAuthPost(IHttpRequest req, IHttpResponse res){
            // Address must be a struct, since setting ip and port field by field without new is
            // what makes adr definitely assigned before the lambda uses it. The port is fixed, and
            // only the IP comes from the sender.
            Address adr;
            byte[] bodyBytes = req.GetBody();//获取消息内容
            string ip = req.RemoteEndPoint.Address.ToString();
            adr.ip = ip;
            adr.port = 10876;
            string body = Encoding.UTF8.GetString(bodyBytes); 
            // JObject.Parse throws on a body that is not a JSON object, and the exception leaves
            // Process before the 200 reply is sent.
            JObject jsonObj =  JObject.Parse(body);    
            AuthMessage msg =  this.GetCertMsgFromBody(jsonObj);
            System.Threading.ThreadPool.QueueUserWorkItem(obj=>{
                                                           CamelLib.BackupAuth.Instance.certifyCenter.Process(adr,msg);
                                                           return;});

        }

        /// <summary>
        /// Values are read by upper-case keys. A missing key makes the int casts throw on the null
        /// token, while the string casts yield null.
        /// </summary>
        private AuthMessage GetCertMsgFromBody(JObject body){
            AuthMessage msg = new AuthMessage();
            msg.header.verion  = (int)body["VERSION"];
            msg.header.from    = (string)body["FROM"];
            msg.header.to      = (string)body["TO"];
            msg.header.sid     = (string)body["SID"];
            msg.header.request = (int)body["REQUEST"];
            msg.control.code   = (int)body["CODE"];
            msg.data.rand      = (string)body["RAND"];
            msg.data.signature = (string)body["SIGNATURE"];
            return msg;
        }
		
		
	}
}
