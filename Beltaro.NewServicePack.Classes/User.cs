/*
 * Holds the connection details of a database user once GetUser has validated them through clsData.
 * It can also check whether the running Windows account is an administrator. A new instance has
 * empty strings, AccessType 1 and IsAuthentication false, and GetUser fills every property in one
 * go.
 */
using System;
using NewUtil.Classes;
using System.Security.Principal;
using System.Security.Cryptography;

namespace Beltaro.NewServicePack.Classes
{
     public class User
    {
        #region    Propeties
        public string DataSource { get; set; }

        public string Login { get; set; }

        public string DataBase { get; set; }

        public int? AccessType { get; set; }

        public bool IsAuthentication { get; set; }

        public string ConnectionString { get; set; }
        #endregion Propeties

        readonly clsData data = new clsData();

        #region Constructor

        public User()
        {
            this.DataSource = "";
            this.Login = "";
            this.DataBase = "";
            this.AccessType = 1;
            this.IsAuthentication = false;
            this.ConnectionString = "";
        }

        #endregion Constructors

        #region Docs

        public void GetUser(String strDataSource, String strUser, String strPassword, String strDataBase)
        {
            try
            {
                // ConnectionAuthentication runs before any assignment, so if it throws, the object
                // keeps its earlier values and IsAuthentication stays as it was.
                data.ConnectionAuthentication(strDataSource, strUser, strPassword, strDataBase);
                this.DataSource = strDataSource;
                this.Login = strUser;
                this.DataBase = strDataBase;
                this.AccessType = 1;
                this.IsAuthentication = true;
                this.ConnectionString = data.GetConnectionString(strDataSource, strUser, strPassword, strDataBase);

            }
            catch (Exception ex)
            {
                // Rethrown as a plain Exception carrying only the message, so callers cannot catch
                // the original exception type.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Verifica se o usuário atual é administrador do Windows.
        /// </summary>
        /// <returns>True caso seja administrador, caso não seja retorna false</returns>
        public bool IsAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        #endregion Docs
    }
}
