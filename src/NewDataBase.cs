/*
 * Windows form that creates SQL Server databases. The Create button builds a CREATE DATABASE
 * script from the typed name and puts the data and log files in the folder that holds the server's
 * master database file. It runs the script through SqlLibrary, and on a nonzero result it points
 * ConnectionString and NewDB at the new database and closes. The second button does the same five
 * times on the server given by the Roaster fields, using generated names, and passes each name to
 * the RegisterWebDB procedure. Callers set ConnectionString and the Roaster fields before the form
 * loads.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Data.SqlClient;

namespace SystemUpgrade
{
    public class NewDataBase : Form
    {
        private TextBox DBName;
        private Label label1;
        private Button button1;
        private Button button2;
        /// <summary>
        /// Read by the Load handler to get ServerName, and replaced with the new database's
        /// connection string after a successful Create.
        /// </summary>
        public string ConnectionString = string.Empty;
        public string ServerName = string.Empty;
        /// <summary>
        /// Stays empty unless Create succeeds, so a caller can tell after closing whether a
        /// database was made.
        /// </summary>
        public string NewDB = string.Empty;
        public string RoasterServer = string.Empty;
        public string RoasterDB = string.Empty;
        public string RoasterServerUserName = string.Empty;
        public string RoasterServerPassword = string.Empty;
        private System.ComponentModel.IContainer components = null;

        public NewDataBase()
        {
            InitializeComponent();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            if (DBName.Text == "")
            {
                MessageBox.Show("DataBase Name Missing");
                return;
            }
            string MdfPath = new SqlLibrary().GetRecordValue(ConnectionString, "Select Physical_name FROM sys.master_files Where Database_id in (SELECT database_id FROM master.sys.databases Where Name = 'Master')", "", true);
            // The directory of the master file gives the server's data folder.
            string path = System.IO.Path.GetDirectoryName(MdfPath);
            // Closing brackets are doubled for the bracketed identifier and single quotes for the
            // N'...' literals, so O'Neil is written as N'O''Neil'.
            string IdName = DBName.Text.Replace("]", "]]");
            string LitName = DBName.Text.Replace("'", "''");
            string LitPath = path.Replace("'", "''");
            // With a master file at C:\Data\master.mdf and the name Sales, the files become
            // C:\Data\Sales.mdf and C:\Data\Sales_log.ldf.
            string SqlS = "CREATE DATABASE [" + IdName +"] ON  PRIMARY \n( NAME = N'" + LitName + "', FILENAME = N'" + LitPath + "\\" + LitName +
                          ".mdf' ,  MAXSIZE = UNLIMITED, FILEGROWTH = 1024KB ) \nLOG ON \n( NAME = N'" + LitName + "_log', FILENAME = N'" + LitPath + "\\" + LitName +
                          "_log.ldf'  , MAXSIZE = 2048GB , FILEGROWTH = 10%) \n COLLATE SQL_Latin1_General_CP1_CI_AS ; ALTER DATABASE [" + IdName + "] SET RECOVERY SIMPLE ;";

            int Ret = new SqlLibrary().ExecuteSql(ConnectionString, SqlS, "Go", true);
            // A result of 0 is taken as failure, so the form stays open with its fields unchanged.
            if (Ret == 0) return;
            // Uses ServerName, which only the Load handler sets.
            ConnectionString = new SqlConnectionStringBuilder { DataSource = ServerName, InitialCatalog = DBName.Text }.ConnectionString + ";user id=sa;password=<password>";
            NewDB = DBName.Text;
            Close(); 
        }

        private void NewDataBase_Load(object sender, EventArgs e)
        {
            ServerName = new SqlLibrary().GetConnectionStringInfo(ConnectionString, "Server");
        }

        private void button2_Click(object sender, EventArgs e)
        {
            string OldConnection = ConnectionString;
            string RoastConnection = "Data Source=" + RoasterServer + ";Initial Catalog=" + RoasterDB + ";user id=" + RoasterServerUserName + ";password=" + RoasterServerPassword;
            // The button is disabled for the whole batch and enabled again on both the failure
            // return and the normal end.
            button2.Enabled = false;


            for (int i = 1; i <= 5; i++)
            {
                // Removing the hyphens and upper-casing the GUID gives a 32-character hex name, so
                // the script needs no escaping.
                string UUIDEntry = Guid.NewGuid().ToString().Replace("-", "").ToUpper();
                string MdfPath = new SqlLibrary().GetRecordValue(RoastConnection, "Select Physical_name FROM sys.master_files Where Database_id in (SELECT database_id FROM master.sys.databases Where Name = 'Master')", "", true);
                string path = System.IO.Path.GetDirectoryName(MdfPath);
                string SqlS = "CREATE DATABASE [" + UUIDEntry + "] ON  PRIMARY \n( NAME = N'" + UUIDEntry + "', FILENAME = N'" + path + "\\" + UUIDEntry +
                              ".mdf' ,  MAXSIZE = UNLIMITED, FILEGROWTH = 1024KB ) \nLOG ON \n( NAME = N'" + UUIDEntry + "_log', FILENAME = N'" + path + "\\" + UUIDEntry +
                              "_log.ldf'  , MAXSIZE = 2048GB , FILEGROWTH = 10%) \n COLLATE SQL_Latin1_General_CP1_CI_AS ; ALTER DATABASE [" + UUIDEntry + "] SET RECOVERY SIMPLE ;";
                int Ret = new SqlLibrary().ExecuteSql(RoastConnection, SqlS, "Go", true);
                // A failed create stops the batch, and databases made in earlier passes are kept.
                if (Ret == 0)
                {
                    button2.Enabled = true;
                    return;
                }
                ArrayList Pack = new ArrayList {"@DataBaseName=" + UUIDEntry};
                // Each new database is registered by name before the next one is created.
                new SqlLibrary().ExecuteSpNew(RoastConnection, "RegisterWebDB", Pack, true);
            }

            button2.Enabled = true;
            MessageBox.Show("DataBase Created and is Ready to Work");
            ConnectionString = OldConnection;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.DBName = new TextBox();
            this.label1 = new Label();
            this.button1 = new Button();
            this.button2 = new Button();
            this.SuspendLayout();
            // 
            // DBName
            // 
            this.DBName.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.DBName.Location = new System.Drawing.Point(21, 39);
            this.DBName.Margin = new Padding(4, 4, 4, 4);
            this.DBName.Name = "DBName";
            this.DBName.Size = new System.Drawing.Size(377, 27);
            this.DBName.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(17, 16);
            this.label1.Margin = new Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(168, 21);
            this.label1.TabIndex = 1;
            this.label1.Text = "New DataBase Name";
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(408, 37);
            this.button1.Margin = new Padding(4, 4, 4, 4);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(103, 33);
            this.button1.TabIndex = 2;
            this.button1.Text = "Create";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(355, 159);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(115, 46);
            this.button2.TabIndex = 3;
            this.button2.Text = "button2";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new EventHandler(this.button2_Click);
            // 
            // NewDataBase
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(544, 272);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.DBName);
            this.Margin = new Padding(4, 4, 4, 4);
            this.Name = "NewDataBase";
            this.Text = "NewDataBase";
            this.Load += new EventHandler(this.NewDataBase_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
