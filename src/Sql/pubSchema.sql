-- 系统表: the system tables the data layer reads. SQL Server and the SQL Server stand-in (stubs/SqlServerStandIn)
-- both run this script; it creates only what is missing.

-- 查询方法: Dao.getDataByMethod builds "strMethod strFrom [where|and] <filters> strGroupby" from a row found by strName
if object_id('SysQueryMethod') is null
create table SysQueryMethod (
    uid uniqueidentifier not null primary key,
    strName nvarchar(100) not null,
    strMethod nvarchar(max) not null,
    strFrom nvarchar(max) null,
    strGroupby nvarchar(500) null,
    strCon nvarchar(500) null,
    bGetInfo bit not null default 0,
    bAppend bit not null default 0,
    bPage bit not null default 0,
    bNonQuery bit not null default 0
)
go
-- 过滤条件: one filter of a method (uidVouch = SysQueryMethod.uid); strRule like, like%, %like, in, =, ...;
-- strFliterParam the @parameter, or fix to append "strColumn strRule strValue" as written
if object_id('SysSqlFliter') is null
create table SysSqlFliter (
    uid uniqueidentifier not null primary key,
    uidVouch uniqueidentifier not null,
    strColumn nvarchar(200) null,
    strValue nvarchar(max) null,
    strRule nvarchar(50) not null,
    strFliterParam nvarchar(100) not null,
    bIsNotNull bit not null default 0,
    bNoUsed bit not null default 0
)
go
-- 单据编号规则 (SqlHelperVoucher.tbSave): parts of a voucher number by strEntity, in intOrderBy order
if object_id('SysVouchRule') is null
create table SysVouchRule (
    uid uniqueidentifier not null primary key,
    strEntity nvarchar(100) not null,
    strProject nvarchar(50) not null,
    strRule nvarchar(100) null,
    intRuleLength int null,
    strCodeName nvarchar(100) null,
    intOrderBy int not null default 0
)
go
-- 单据流水号: the last number given per entity and prefix
if object_id('SysVouchNumber') is null
create table SysVouchNumber (
    strEntity nvarchar(100) not null,
    strRule nvarchar(100) not null,
    intMaxId int not null,
    constraint PK_SysVouchNumber primary key (strEntity, strRule)
)
go
-- 表 (DaoUid): a table named by uid, method getTableByUid; strCon '' for the default connection
if object_id('SysTables') is null
create table SysTables (
    uid uniqueidentifier not null primary key,
    tblName nvarchar(100) not null,
    strCon nvarchar(500) not null default ''
)
go
-- 表的列 (pubDao.getTableColumns with uidSysTables): uid = connection + table + column
if object_id('SysTblColumn') is null
create table SysTblColumn (
    uid nvarchar(450) not null primary key,
    uidSysTables uniqueidentifier not null,
    strColName nvarchar(100) not null,
    strType nvarchar(50) null,
    maxLength int null,
    bIsNull bit null,
    isPrimary bit null,
    isIdentity bit null,
    colDefaultValue nvarchar(400) null,
    colDescript nvarchar(400) null
)
go
-- 调用方法 (SocketCommon.SocketAjaxRequest by uid): a class method, in a DLL file when bFromFile, method getSysInvokeMethod
if object_id('SysInvokeMethod') is null
create table SysInvokeMethod (
    uid uniqueidentifier not null primary key,
    bFromFile bit not null default 0,
    strApplicationCollection nvarchar(500) null,
    strNameSpace nvarchar(200) not null,
    strClassName nvarchar(200) not null,
    strMethod nvarchar(200) not null
)
go
if not exists (select 1 from SysQueryMethod where strName = 'getSysInvokeMethod')
insert into SysQueryMethod (uid, strName, strMethod, strFrom) values ('5E0C1D6A-6C1B-4A4E-9E51-0A3F2B7C8D01', 'getSysInvokeMethod',
    'select bFromFile, strApplicationCollection, strNameSpace, strClassName, strMethod', 'from SysInvokeMethod')
if not exists (select 1 from SysSqlFliter where uid = '5E0C1D6A-6C1B-4A4E-9E51-0A3F2B7C8D02')
insert into SysSqlFliter (uid, uidVouch, strColumn, strRule, strFliterParam, bIsNotNull)
    values ('5E0C1D6A-6C1B-4A4E-9E51-0A3F2B7C8D02', '5E0C1D6A-6C1B-4A4E-9E51-0A3F2B7C8D01', 'uid', '=', '@uid', 1)
if not exists (select 1 from SysQueryMethod where strName = 'getTableByUid')
insert into SysQueryMethod (uid, strName, strMethod, strFrom) values ('5E0C1D6A-6C1B-4A4E-9E51-0A3F2B7C8D03', 'getTableByUid',
    'select strCon, tblName', 'from SysTables')
if not exists (select 1 from SysSqlFliter where uid = '5E0C1D6A-6C1B-4A4E-9E51-0A3F2B7C8D04')
insert into SysSqlFliter (uid, uidVouch, strColumn, strRule, strFliterParam, bIsNotNull)
    values ('5E0C1D6A-6C1B-4A4E-9E51-0A3F2B7C8D04', '5E0C1D6A-6C1B-4A4E-9E51-0A3F2B7C8D03', 'uid', '=', '@uid', 1)
go
