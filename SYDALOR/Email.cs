/*
 * Builds an email message and delivers it through System.Net.Mail. The six-argument constructor
 * sends as it is built: it reads the SMTP host, SSL flag, port and credentials from the web.config
 * app settings and sends before returning. The parameterless and four-argument constructors only
 * fill the fields, so the caller must supply a client with SetSMTP, adjust the recipient lists if
 * needed, then call Send. Both paths run the same checks and logging and rethrow any failure as a
 * plain Exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Net;
using System.Web.Configuration;
using DataBaseAccessLib;
using SYDALOR;

namespace CYDANO
{
    public class Email
    {
        public string Remetente { get; set; }
        public List<string> Destinatarios { get; set; }
        public List<string> Copia { get; set; }
        public List<string> CopiarOculta { get; set; }
        public string Assunto { get; set; }
        public string Conteudo { get; set; }
        /// <summary>
        /// Added to the MailMessage, which is disposed at the end of its using block, and disposing
        /// a MailMessage also disposes its attachments.
        /// </summary>
        public Attachment attachment { get; set; }
        public bool Html { get; set; }
        /// <summary>
        /// Null after the parameterless and four-argument constructors, so Send throws until
        /// SetSMTP is called.
        /// </summary>
        private SmtpClient SMTP { get; set; }

        public Email()
        {
            // With every argument null, Destinatarios stays empty and Send would fail on the
            // missing sender.
            init(null, null, null, null);
        }

        public Email(string de, string para, string assunto, string conteudo)
        {
            init(de, para, assunto, conteudo);
        }
        public Email(string de, string para, string assunto, string conteudo, List<string> Copia, Attachment Attachment)
        {
            init(de, para, assunto, conteudo, Copia, Attachment);
        }

        /// <summary>
        /// Always creates all three lists, so Send can read Count and enumerate them without null
        /// checks; Html defaults to true.
        /// </summary>
        private void init(string de, string para, string assunto, string conteudo)
        {
            Destinatarios = new List<string>();
            Copia = new List<string>();
            CopiarOculta = new List<string>();
            if (!string.IsNullOrWhiteSpace(para))
                Destinatarios.Add(para);
            Conteudo = conteudo;
            Assunto = assunto;
            Remetente = de;
            Html = true;
        }

        /// <summary>
        /// Sends the email during construction, so a failed delivery means the constructor throws
        /// and no object is returned.
        /// </summary>
        private void init(string de, string para, string assunto, string conteudo, List<string> Copia, Attachment Attachment)
        {
            Destinatarios = new List<string>();
            // Keeps the caller's list itself rather than a copy, so the caller's later changes
            // show up in this object's Copia.
            this.Copia = Copia ?? new List<string>();
            CopiarOculta = new List<string>();
            if (!string.IsNullOrWhiteSpace(para))
                Destinatarios.Add(para);
            Conteudo = conteudo;
            Assunto = assunto;
            Remetente = de;
            Html = true;
            this.attachment = Attachment;
            SmtpClient smtpClient = SMTP = new SmtpClient();
            smtpClient.Host = WebConfigurationManager.AppSettings["SMTP"];
            // A missing SMTPEnableSsl or SMTPUseDefaultCredentials setting converts to false; a
            // missing SMTPorta makes Int32.Parse throw before the try block, so that error is not
            // rewrapped.
            smtpClient.EnableSsl = System.Convert.ToBoolean(WebConfigurationManager.AppSettings["SMTPEnableSsl"]);
            smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
            smtpClient.UseDefaultCredentials = System.Convert.ToBoolean(WebConfigurationManager.AppSettings["SMTPUseDefaultCredentials"]);
            smtpClient.Port = Int32.Parse(WebConfigurationManager.AppSettings["SMTPorta"]);

            // Username and password come from SMTPUsuario and SMTPSenha only when default
            // credentials are turned off.
            if (!smtpClient.UseDefaultCredentials)
                smtpClient.Credentials = new NetworkCredential(WebConfigurationManager.AppSettings["SMTPUsuario"], WebConfigurationManager.AppSettings["SMTPSenha"]);

            try
            {
                if (smtpClient == null)
                    throw new Exception("Não foi configurado um servidor smtp!");
                // Checks run in this order and the first failure stops the send, for example an
                // empty sender is reported even when the subject is also empty.
                if (string.IsNullOrWhiteSpace(Remetente))
                    throw new Exception("Não foi informado um e-mail remetente!");
                if (Destinatarios.Count == 0)
                    throw new Exception("Não foi informado um e-mail destinatário!");
                if (string.IsNullOrWhiteSpace(Assunto))
                    throw new Exception("Não foi informado um assunto!");

                Util.WriteLog("SMTP" + this.SMTP);
                Util.WriteLog("Remetente" + Remetente);
                Util.WriteLog("Destinatarios" + Destinatarios.Count.ToString());
                Util.WriteLog("Assunto" + Assunto);
                Util.WriteLog("Conteudo" + Conteudo);
                Util.WriteLog("attachment" + (attachment == null ? "Nulo" : attachment.Name));

                using (MailMessage mm = new MailMessage())
                {
                    mm.From = new MailAddress(Remetente);

                    foreach (string To in Destinatarios)
                        mm.To.Add(new MailAddress(To));

                    mm.Subject = Assunto;
                    mm.IsBodyHtml = Html;
                    mm.Body = Conteudo;
                    // Forces HTML regardless of Html, so this constructor path always sends an
                    // HTML body.
                    mm.IsBodyHtml = true;
                    if (attachment != null)
                    {
                        mm.Attachments.Add(attachment);
                    }
                    // No Bcc is added on this path, since CopiarOculta was just created empty.
                    if (this.Copia.Count > 0)
                    {
                        MailAddress ma;
                        for (int i = 0; i < this.Copia.Count; i++)
                        {
                            // MailAddress parses each string and throws FormatException on a
                            // malformed address, which the catch below rewraps.
                            ma = new MailAddress(Copia[i].ToString());
                            mm.CC.Add(ma);
                        }
                    }

                    Util.WriteLog("antes Send");

                    smtpClient.Send(mm);
                }
            }
            catch (Exception e)
            {
                // The rethrown exception keeps only text: the message, the stack trace and the
                // inner message joined together. The original exception type is lost, so a
                // FormatException, for example, reaches the caller as a plain Exception.
                throw new Exception(e.Message + e.StackTrace + (e.InnerException == null ? "" : e.InnerException.Message));
            }
        }

        /// <summary>
        /// Replaces any client built by the six-argument constructor and is required before Send on
        /// objects made with the other constructors.
        /// </summary>
        public void SetSMTP(SmtpClient stmp)
        {
            SMTP = stmp;
        }

        /// <summary>
        /// Applies the same checks as the sending constructor but uses the client from SetSMTP,
        /// honours the Html flag and also adds blind copies.
        /// </summary>
        public void Send()
        {
            try
            {
                if (SMTP == null)
                    throw new Exception("Não foi configurado um servidor smtp!");
                if (string.IsNullOrWhiteSpace(Remetente))
                    throw new Exception("Não foi informado um e-mail remetente!");
                if (Destinatarios.Count == 0)
                    throw new Exception("Não foi informado um e-mail destinatário!");
                if (string.IsNullOrWhiteSpace(Assunto))
                    throw new Exception("Não foi informado um assunto!");

                Util.WriteLog("SMTP" + SMTP);
                Util.WriteLog("Remetente" + Remetente);
                Util.WriteLog("Destinatarios" + Destinatarios.Count.ToString());
                Util.WriteLog("Assunto" + Assunto);
                Util.WriteLog("Conteudo" + Conteudo);
                Util.WriteLog("attachment" + (attachment == null ? "Nulo" : attachment.Name));

                using (MailMessage mailMessage = new MailMessage())
                {
                    mailMessage.From = new MailAddress(Remetente);

                    foreach (string To in Destinatarios)
                        mailMessage.To.Add(new MailAddress(To));

                    mailMessage.Subject = Assunto;
                    mailMessage.IsBodyHtml = Html;
                    mailMessage.Body = Conteudo;
                    if (attachment != null)
                    {
                        mailMessage.Attachments.Add(attachment);
                    }
                    if (Copia.Count > 0)
                    {
                        MailAddress ma;
                        for (int i = 0; i < Copia.Count; i++)
                        {
                            ma = new MailAddress(Copia[i].ToString());
                            mailMessage.CC.Add(ma);
                        }
                    }
                    // Bcc recipients are added only on this path.
                    foreach (string Oculta in CopiarOculta)
                        mailMessage.Bcc.Add(new MailAddress(Oculta));

                    Util.WriteLog(" antes Send");
                    SMTP.Send(mailMessage);
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message + e.StackTrace + (e.InnerException == null ? "" : e.InnerException.Message));
            }
        }
    }
}
