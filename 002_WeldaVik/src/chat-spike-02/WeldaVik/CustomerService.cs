/*
 * Declares a form class that holds a static connection string from the connectionStringSQL setting
 * and a LINQ DataContext built from it. GetUserConversation opens a connection on that string,
 * sets a query over dbo.UserConversation and closes the connection. It returns an empty string on
 * success or the exception message on failure.
 */
using System;
using System.Data.SqlClient;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.ServiceModel;
using System.Configuration;

namespace WeldaVik
{
  internal class WeldaVik : System.Windows.Forms.Form
  {
    static private string connString = ConfigurationManager.AppSettings
       ["connectionStringSQL"];
    static private DataContext db =
       new DataContext(connString);

    public string GetUserConversation()
    {
      // return all new conversations
      try
      {
        SqlCommand
          myCommand = new SqlConnection(connString).CreateCommand();

        myCommand.Connection.Open();

        // link the database with SQL code
        myCommand.CommandText = "SELECT UserID, TabID, sent, text FROM dbo.UserConversation";
        myCommand.Connection.Close();

        return string.Empty;
      }
      catch(Exception ex)
      {
        return ex.Message;
      }
    }
  }
}
