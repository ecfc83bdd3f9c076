// Stand-in for an Entity Framework 6 provider for MariaDB, as none is served here: it writes SQL for just the
// command trees of this program and hands it to MySqlConnector. Other trees and nodes throw NotSupportedException.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.IO;
using System.Linq;
using System.Xml;
using MySqlConnector;

namespace StringEqualityTest
{
    public class MariaDbProviderServices : DbProviderServices
    {
        public static readonly MariaDbProviderServices Instance = new MariaDbProviderServices();

        /// <summary>
        /// The token is fixed and the connection is never read, unlike SqlProviderServices, which
        /// derives its token from the server's version.
        /// </summary>
        protected override string GetDbProviderManifestToken(DbConnection connection) => "10";

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken) => new Manifest();

        static readonly Dictionary<DbExpressionKind, string> Operators = new Dictionary<DbExpressionKind, string>
            { [DbExpressionKind.Equals] = "=", [DbExpressionKind.And] = "AND", [DbExpressionKind.Or] = "OR" };

        static string Quote(string name) => "`" + name + "`";

        static string Column(DbExpression property) => Quote(((DbPropertyExpression)property).Property.Name);

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            var command = new MySqlCommand();
            string From(DbExpressionBinding binding) => Sql(binding.Expression) + " AS " + Quote(binding.VariableName);
            string Sql(DbExpression expression)
            {
                switch (expression)
                {
                    case DbProjectExpression project:
                        var columns = ((RowType)project.Projection.ResultType.EdmType).Properties;
                        return "SELECT " + string.Join(", ", ((DbNewInstanceExpression)project.Projection).Arguments
                            .Select((a, i) => Sql(a) + " AS " + Quote(columns[i].Name))) + " FROM " + Sql(project.Input.Expression);
                    case DbJoinExpression join when join.ExpressionKind == DbExpressionKind.InnerJoin:
                        return From(join.Left) + " INNER JOIN " + From(join.Right) + " ON " + Sql(join.JoinCondition);
                    case DbScanExpression scan:
                        return Quote(scan.Target.Table);
                    case DbPropertyExpression property:
                        // A column of a joined row is reached through the join's variable and the binding's name.
                        return Quote(property.Instance is DbPropertyExpression binding ? binding.Property.Name
                            : ((DbVariableReferenceExpression)property.Instance).VariableName) + "." + Quote(property.Property.Name);
                    case DbBinaryExpression binary when Operators.ContainsKey(binary.ExpressionKind):
                        return "(" + Sql(binary.Left) + " " + Operators[binary.ExpressionKind] + " " + Sql(binary.Right) + ")";
                    case DbIsNullExpression isNull:
                        return "(" + Sql(isNull.Argument) + " IS NULL)";
                    case DbNullExpression _:
                        return "NULL";
                    case DbConstantExpression constant:
                        return command.Parameters.AddWithValue("@p" + command.Parameters.Count, constant.Value).ParameterName;
                    default:
                        throw new NotSupportedException(expression.ExpressionKind.ToString());
                }
            }
            if (commandTree is DbQueryCommandTree query)
                command.CommandText = Sql(query.Query);
            else if (commandTree is DbInsertCommandTree insert)
            {
                var sets = insert.SetClauses.Cast<DbSetClause>();
                command.CommandText = "INSERT INTO " + Sql(insert.Target.Expression)
                    + " (" + string.Join(", ", sets.Select(s => Column(s.Property))) + ") VALUES ("
                    + string.Join(", ", sets.Select(s => Sql(s.Value))) + ")" + (insert.Returning is DbNewInstanceExpression returning
                        ? " RETURNING " + string.Join(", ", returning.Arguments.Select(Column)) : "");
            }
            else
                throw new NotSupportedException(commandTree.CommandTreeKind.ToString());
            return CreateCommandDefinition(command);
        }

        // Runs one command on the server without a database, as the named database may not exist.
        static object OnServer(DbConnection connection, string sql)
        {
            var builder = new MySqlConnectionStringBuilder(connection.ConnectionString) { Database = "" };
            using (var server = new MySqlConnection(builder.ConnectionString))
            using (var command = new MySqlCommand(sql, server))
            {
                server.Open();
                command.Parameters.AddWithValue("@name", connection.Database);
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// The commandTimeout argument is ignored here and in the two methods below, whereas
        /// SqlProviderServices applies it to the commands it runs.
        /// </summary>
        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection) =>
            Convert.ToInt32(OnServer(connection, "SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = @name")) > 0;

        protected override void DbDeleteDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection) =>
            OnServer(connection, "DROP DATABASE " + Quote(connection.Database));

        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection) =>
            OnServer(connection, "CREATE DATABASE " + Quote(connection.Database) + "; USE " + Quote(connection.Database) + "; "
                + DbCreateDatabaseScript(null, storeItemCollection));

        protected override string DbCreateDatabaseScript(string providerManifestToken, StoreItemCollection storeItemCollection) =>
            string.Concat(storeItemCollection.GetItems<EntityContainer>().SelectMany(c => c.BaseEntitySets.OfType<EntitySet>())
                .Select(set => "CREATE TABLE " + Quote(set.Table) + " ("
                    + string.Concat(set.ElementType.Properties.Select(p => Quote(p.Name) + " " + p.TypeName
                        + (p.TypeName == "varchar" ? "(" + p.MaxLength + ")" : "") + (p.Nullable ? " NULL" : " NOT NULL")
                        + (p.StoreGeneratedPattern == StoreGeneratedPattern.Identity ? " AUTO_INCREMENT" : "") + ", "))
                    + "PRIMARY KEY (" + string.Join(", ", set.ElementType.KeyMembers.Select(k => Quote(k.Name))) + "));\n"));

        class Manifest : DbXmlEnabledProviderManifest
        {
            const string Xml = @"<ProviderManifest Namespace=""MariaDB"" xmlns=""http://schemas.microsoft.com/ado/2006/04/edm/providermanifest""><Types>
<Type Name=""int"" PrimitiveTypeKind=""Int32"" />
<Type Name=""longtext"" PrimitiveTypeKind=""String""><FacetDescriptions><MaxLength Constant=""true"" DefaultValue=""2147483647"" />
<Unicode Constant=""true"" DefaultValue=""true"" /><FixedLength Constant=""true"" DefaultValue=""false"" /></FacetDescriptions></Type>
<Type Name=""varchar"" PrimitiveTypeKind=""String""><FacetDescriptions><MaxLength Minimum=""1"" Maximum=""16383"" />
<Unicode Constant=""true"" DefaultValue=""true"" /><FixedLength Constant=""true"" DefaultValue=""false"" /></FacetDescriptions></Type>
<Type Name=""longblob"" PrimitiveTypeKind=""Binary""><FacetDescriptions><MaxLength Constant=""true"" DefaultValue=""2147483647"" />
<FixedLength Constant=""true"" DefaultValue=""false"" /></FacetDescriptions></Type>
</Types></ProviderManifest>";

            public Manifest() : base(XmlReader.Create(new StringReader(Xml))) { }

            public override TypeUsage GetEdmType(TypeUsage storeType) =>
                TypeUsage.CreateDefaultTypeUsage(((PrimitiveType)storeType.EdmType).GetEdmPrimitiveType());

            // A string with a MaxLength is a varchar; anything else takes the first store type of its kind.
            public override TypeUsage GetStoreType(TypeUsage edmType)
            {
                var kind = ((PrimitiveType)edmType.EdmType).PrimitiveTypeKind;
                if (kind == PrimitiveTypeKind.String && edmType.Facets.TryGetValue("MaxLength", false, out var maxLength) && maxLength.Value is int length)
                    return TypeUsage.CreateStringTypeUsage(StoreTypeNameToStorePrimitiveType["varchar"], true, false, length);
                return TypeUsage.CreateDefaultTypeUsage(GetStoreTypes().First(t => t.PrimitiveTypeKind == kind));
            }

            /// <summary>
            /// Gives null for every information type, so no store schema or mapping XML is offered,
            /// unlike the SQL Server manifest, which returns readers for these.
            /// </summary>
            protected override XmlReader GetDbInformation(string informationType) => null;
        }
    }
}
