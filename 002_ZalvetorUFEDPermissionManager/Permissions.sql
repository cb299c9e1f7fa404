-- The permissions database. The build lays a fresh Permissions.db from this file.
CREATE TABLE [CrimeTypes] ([Id] INTEGER PRIMARY KEY, [Name] TEXT, [Description] TEXT);
CREATE TABLE [Categories] ([Id] INTEGER PRIMARY KEY, [Name] TEXT, [ParentCategoryId] INTEGER);
CREATE TABLE [Permissions] ([Id] INTEGER PRIMARY KEY, [Name] TEXT, [CategoryId] INTEGER);
CREATE TABLE [Profiles] ([Id] INTEGER PRIMARY KEY, [Name] TEXT UNIQUE, [Description] TEXT);
CREATE TABLE [ProfilesPermissions] ([ProfileId] INTEGER, [PermissionId] INTEGER);
CREATE TABLE [ProfilesCrimeTypes] ([ProfileId] INTEGER, [CrimeTypeId] INTEGER);
CREATE TABLE [Users] ([Id] INTEGER PRIMARY KEY, [DisplayName] TEXT, [Username] TEXT UNIQUE, [Password] TEXT, [ProfileId] INTEGER, [Description] TEXT, [Enabled] INTEGER);

INSERT INTO [Categories] ([Id], [Name], [ParentCategoryId]) VALUES
(1, 'Admin', NULL),
(2, 'Extraction Type', NULL),
(3, 'Extraction Location', NULL),
(4, 'Logical Extraction', 2),
(5, 'SIM Data Extraction', 2),
(6, 'Password Extraction', 2),
(7, 'Device Tools', NULL);

INSERT INTO [Permissions] ([Id], [Name], [CategoryId]) VALUES
(1, 'ManageUsers', 1),
(2, 'FileSystemExtraction', 2),
(3, 'CloneSIM', 2),
(4, 'PhysicalExtraction', 2),
(5, 'LogicalExtractionContentType_Phonebook', 4),
(6, 'LogicalExtractionContentType_SMS', 4),
(7, 'LogicalExtractionContentType_MMS', 4),
(8, 'LogicalExtractionContentType_Email', 4),
(9, 'LogicalExtractionContentType_InstantMessaging', 4),
(10, 'LogicalExtractionContentType_Calendar', 4),
(11, 'LogicalExtractionContentType_ApplicationData', 4),
(12, 'LogicalExtractionContentType_Pictures', 4),
(13, 'LogicalExtractionContentType_AudioMusic', 4),
(14, 'LogicalExtractionContentType_Videos', 4),
(15, 'LogicalExtractionContentType_Ringtones', 4),
(16, 'LogicalExtractionContentType_CallLogs', 4),
(17, 'LogicalExtractionContentType_UserDictionary', 4),
(18, 'LogicalExtractionContentType_BrowsingData', 4),
(19, 'LogicalExtractionContentType_Multimedia', 4),
(20, 'SIMDataExtraction_IdenSIM', 5),
(21, 'SIMDataExtraction_SIMCard', 5),
(22, 'PasswordExtraction_DisplayOnly', 6),
(23, 'PasswordExtraction_LocalDrive', 6),
(24, 'PasswordExtraction_RemovableDrive', 6),
(25, 'DeviceTools_BluetoothScan', 7),
(26, 'DeviceTools_SwitchToCDMAOfflineMode', 7),
(27, 'DeviceTools_TestPeekPokeFunctionality', 7),
(28, 'DeviceTools_ActivateTomTomTripLog', 7),
(29, 'DeviceTools_UninstallWindowsMobleClient', 7),
(30, 'DeviceTools_UninstallAndroidClient', 7),
(31, 'DeviceTools_ExitOdinMode', 7),
(32, 'ExtractionLocation_RemovableDrive', 3),
(33, 'ExtractionLocation_PC', 3),
(34, 'ExtractionLocation_LocalFolder', 3);
