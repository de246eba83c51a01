/*
 * Builds and sends an email over SMTP using connection settings read from the job context rather
 * than from the action's own properties. Address, subject and body properties are merged as
 * templates against the context. Each child implementing IAttachment contributes one attachment
 * prepared from the same context. A failed send is logged through its inner exception chain and
 * rethrown, leaving retries to the caller through the Retry settings. Validate only checks that To
 * and From are filled in.
 */
using Model.Attributes;
using Model.Logging;
using Model.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Text;
using System.Xml.Serialization;

namespace Model.Actions
{
    [DisplayName("Send Mail")]
    [Description("Send an email.")]
    [TabGroup(TabGroup.Internet)]
    public class SendMail : PersistentObject, IParent, IAction, IRetryableAction
    {
        [Category("Description")]
        [DefaultValue("Send Mail")]
        [XmlAttribute] public string Title { get; set; }

        [Browsable(false)]
        [XmlIgnore]
        public System.Drawing.Image Icon32 { get { return Resources.sendmail32; } }

        [Browsable(false)]
        [XmlIgnore]
        public System.Drawing.Image Icon64 { get { return Resources.sendmail64; } }

        [Category("Headers")]
        [Description("Email address to send the message to.")]
        [Editor("Manager.TypeEditors.TemplateTypeEditor, Manager", typeof(System.Drawing.Design.UITypeEditor))]
        [XmlAttribute] public string To { get; set; }

        [Category("Headers")]
        [Description("Email address of the sender.")]
        [Editor("Manager.TypeEditors.TemplateTypeEditor, Manager", typeof(System.Drawing.Design.UITypeEditor))]
        [XmlAttribute] public string From { get; set; }

        [Category("Headers")]
        [Description("Email address to copy the message to.")]
        [Editor("Manager.TypeEditors.TemplateTypeEditor, Manager", typeof(System.Drawing.Design.UITypeEditor))]
        [XmlAttribute] public string Cc { get; set; }

        [Category("Headers")]
        [Description("Email address to copy the message to.")]
        [Editor("Manager.TypeEditors.TemplateTypeEditor, Manager", typeof(System.Drawing.Design.UITypeEditor))]
        [XmlAttribute] public string Bcc { get; set; }

        [Category("Message Content")]
        [Description("Subject of the message.")]
        [Editor("Manager.TypeEditors.TemplateTypeEditor, Manager", typeof(System.Drawing.Design.UITypeEditor))]
        [XmlAttribute] public string Subject { get; set; }

        [Category("Message Content")]
        [Description("Body of the message.")]
        [Editor("Manager.TypeEditors.TemplateTypeEditor, Manager", typeof(System.Drawing.Design.UITypeEditor))]
        [XmlAttribute]
        [MultiLine] public string Body { get; set; }

        /// <summary>
        /// Holds attachment children; Run uses only those implementing IAttachment and skips the
        /// rest.
        /// </summary>
        [Browsable(false)]
        public List<PersistentObject> Children { get; set; }

        /// <summary>
        /// Children can be added and removed freely in the tree.
        /// </summary>
        [Browsable(false)]
        public bool FixedChildren { get { return false; } }

        [Category("Settings")]
        [DisplayName("Retry")]
        [Description("Retry action on failure.")]
        public Retry Retry { get; set; }

        /// <summary>
        /// Follows the XmlSerializer ShouldSerialize naming pattern, so Retry is written only when
        /// Equals reports it differs from a fresh Retry.
        /// </summary>
        public bool ShouldSerializeRetry() { return !Equals(this.Retry, new Retry()); }

        /// <summary>
        /// Initializes a new instance of the <see cref="SendMail" /> class.
        /// </summary>
        public SendMail()
        {
            Children = new List<PersistentObject>();
            this.Retry = new Retry();
            Title = "Send Mail";
        }

        /// <summary>
        /// Sends the Mail.
        /// </summary>
        /// <param name="context">The task execution context that provides parameter data, etc.</param>
        public void Run(Context context)
        {
            // Port is converted to int on assignment, and secure and useAuth are used as booleans,
            // so these context values must hold compatible types or the dynamic binder throws at
            // run time.
            string host = context.GetValue("_SMTPHost");
            int port = context.GetValue("_SMTPPort");
            dynamic secure = context.GetValue("_SMTPSecure");
            dynamic useAuth = context.GetValue("_SMTPUseAuthentication");
            dynamic username = context.GetValue("_SMTPUsername");
            var password = context.GetValue("_SMTPPassword") as PasswordString;

            try
            {
                using (var client = new SmtpClient(host, port))
                {
                    using (var mailMessage = new MailMessage())
                    {
                        // ServicePointManager is static, so this callback applies to every
                        // connection in the process from here on, not just this client. It accepts
                        // a certificate only when there were no SSL policy errors.
                        ServicePointManager.ServerCertificateValidationCallback = delegate (Object sender,
                            System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                            System.Security.Cryptography.X509Certificates.X509Chain chain,
                            SslPolicyErrors errors)
                        {
                            return errors == SslPolicyErrors.None;
                        };

                        // A missing password value gives a credential with a null password.
                        if (useAuth)
                        {
                            client.Credentials = new NetworkCredential(username, password?.Password);
                        }
                        client.EnableSsl = secure;

                        mailMessage.From = new MailAddress(Template.Merge(context, From));

                        mailMessage.Body = Template.Merge(context, GetBodyText());
                        mailMessage.BodyEncoding = Encoding.UTF8;

                        mailMessage.Subject = Template.Merge(context, Subject);
                        mailMessage.SubjectEncoding = Encoding.UTF8;

                        // MailAddressCollection.Add accepts a comma-separated list, so a merged
                        // To, Cc or Bcc can name several recipients.
                        mailMessage.To.Add(Template.Merge(context, To));

                        if (!string.IsNullOrWhiteSpace(Cc))
                        {
                            mailMessage.CC.Add(Template.Merge(context, Cc));
                        }

                        if (!string.IsNullOrWhiteSpace(Bcc))
                        {
                            mailMessage.Bcc.Add(Template.Merge(context, Bcc));
                        }

                        // Attachments are added in child order; disposing the message at the end
                        // of the using block also disposes them.
                        foreach (var attachment in Children.OfType<IAttachment>())
                        {
                            mailMessage.Attachments.Add(attachment.Prepare(context));
                        }

                        client.Send(mailMessage);

                        // Logged only after a successful send, using the merged subject and
                        // recipients.
                        Logger.LogInfo(string.Format("Sent mail {0} to {1} {2} {3}", mailMessage.Subject, mailMessage.To, mailMessage.CC, mailMessage.Bcc), context);
                    }
                }
            }
            catch (SmtpException ex)
            {
                // Logs every message in the inner-exception chain with no context. The bare throw
                // keeps the original stack. Other exception types pass through unlogged.
                for (Exception e = ex; e != null; e = e.InnerException)
                {
                    Logger.LogError(e.Message, null);
                }
                throw;
            }
        }

        /// <summary>
        /// Gets the body text of the email from the Body property.
        /// </summary>
        /// <returns>System.String.</returns>
        string GetBodyText()
        {
            // The verbatim string matches the two characters backslash and n, not a real line
            // break: a body typed as Dear Sir\nThanks becomes two lines joined with
            // Environment.NewLine. A null body gives an empty string.
            var lines = (Body ?? string.Empty).Split(new string[] { @"\n" }, StringSplitOptions.None);
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Every child slot, whatever its index, accepts IAttachment.
        /// </summary>
        public System.Type GetChildType(int index) { return typeof(IAttachment); }

        /// <summary>
        /// Only checks for empty values, not address format; both messages are returned when both
        /// properties are empty.
        /// </summary>
        public IEnumerable<string> Validate(ITreeObject root)
        {
            if (String.IsNullOrEmpty(To))
            {
                yield return "The To property in SendMail must contain a valid email address.";
            }

            if (String.IsNullOrEmpty(From))
            {
                yield return "The From property in SendMail must contain a valid email address.";
            }
        }
    }
}
