-- The company's modules: whether each is installed now and whether it ever was.
CREATE TABLE obdavioCOMTB_Install_Modules (
    Module smallint NOT NULL,
    Installed tinyint NOT NULL,
    Previously_Installed tinyint NOT NULL)
