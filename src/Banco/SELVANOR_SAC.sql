-- Schema of the SELVANOR_SAC database: only the table ZenmeZa reads (run in SELVANOR_SAC).
CREATE TABLE TB_EMR_EMPRESA_REPRESENTANTE (
    EMP_CODIGO varchar(14) NOT NULL,
    EMR_CPF varchar(11) NOT NULL,
    EMR_NOME varchar(100) NULL,
    EMR_ASSINATURA char(1) NOT NULL DEFAULT 'N',
    PRIMARY KEY (EMP_CODIGO, EMR_CPF))
GO
